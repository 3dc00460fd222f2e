using System.ComponentModel.DataAnnotations.Schema;

namespace SistemaPos.Web.Domain;

/// <summary>The platform landing page texts, colours and images (a single row, Id 1).</summary>
public class LandingSettings
{
    // LandingSchema creates Id without auto-increment; the caller supplies 1.
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Id { get; set; }
    // Defaults match Configuracion/Landing's form, which shows a new instance when no row exists.
    public string BrandName { get; set; } = "Draredor";
    public string LogoFileName { get; set; } = "";
    public string HeroImageFileName { get; set; } = "";
    public string Eyebrow { get; set; } = "TU NEGOCIO, EN ORDEN";
    public string HeroTitle { get; set; } = "Vende mejor.";
    public string HeroEmphasis { get; set; } = "Crece con claridad.";
    public string HeroDescription { get; set; } = "Draredor reúne ventas, inventario, caja y clientes en una sola plataforma.";
    public string AccentColor { get; set; } = "#0d9f7e";
    public string InkColor { get; set; } = "#10263a";
    public Guid Version { get; set; } = Guid.NewGuid();
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
