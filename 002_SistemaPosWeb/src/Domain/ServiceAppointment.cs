namespace SistemaPos.Web.Domain;

/// <summary>A booked service (or veterinary visit) for a customer, optionally with a professional and chair.</summary>
public class ServiceAppointment : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? VeterinaryPatientId { get; set; }
    public VeterinaryPatient? VeterinaryPatient { get; set; }
    /// <summary>The main service; the full selection is in the JSON columns.</summary>
    public int ServiceId { get; set; }
    public ServiceOffering? Service { get; set; }
    /// <summary>JSON array of service ids.</summary>
    public string ServiceIdsJson { get; set; } = "[]";
    public int? ProfessionalId { get; set; }
    public EmployeeProfile? Professional { get; set; }
    /// <summary>A RestaurantTable id (a chair).</summary>
    public int? ChairId { get; set; }
    /// <summary>JSON: an array of complement ids, or {"services":[…],"complements":[…]}.</summary>
    public string ComplementServiceIdsJson { get; set; } = "[]";
    public DateTime StartsUtc { get; set; }
    public string Status { get; set; } = "Pendiente";
    public string Notes { get; set; } = "";
    public string ClinicalHistory { get; set; } = "";
    public string Diagnosis { get; set; } = "";
    public string Recommendations { get; set; } = "";
    public string FollowUp { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
}
