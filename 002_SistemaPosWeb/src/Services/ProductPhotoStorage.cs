using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>A photo that is not a JPEG, PNG or WebP image of at most 5 MB.</summary>
public sealed class PhotoValidationException(string message) : Exception(message);

/// <summary>
/// Product and service photos of the current business, under
/// App_Data/product-photos/{tenant:N}/, named by 32 random hex digits and the image type, the
/// names that sync's PhotoVault accepts.
/// </summary>
public sealed partial class ProductPhotoStorage(IWebHostEnvironment environment, PosDbContext db)
{
    private const long MaxBytes = 5_242_880;

    [GeneratedRegex(@"^[a-f0-9]{32}\.(jpg|png|webp)$", RegexOptions.CultureInvariant)]
    private static partial Regex Allowed();

    private string Folder => Path.Combine(environment.ContentRootPath, "App_Data", "product-photos", db.CurrentTenantId.ToString("N"));

    /// <summary>Stores the upload and returns its file name; the type comes from the content, not the name.</summary>
    public async Task<string> SaveAsync(IFormFile photo)
    {
        if (photo.Length is 0 or > MaxBytes) throw new PhotoValidationException("La foto debe pesar como máximo 5 MB.");
        var header = new byte[12];
        await using (var stream = photo.OpenReadStream()) await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
        var extension = header switch
        {
            [0xFF, 0xD8, 0xFF, ..] => "jpg",
            [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => "png",
            [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P'] => "webp",
            _ => throw new PhotoValidationException("La foto debe ser una imagen JPG, PNG o WebP.")
        };
        Directory.CreateDirectory(Folder);
        var name = $"{Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()}.{extension}";
        await using (var output = File.Create(Path.Combine(Folder, name)))
            await photo.CopyToAsync(output);
        return name;
    }

    /// <summary>The file of a stored name, or null for a name this storage never gives.</summary>
    public string? PathFor(string? name) => name is not null && Allowed().IsMatch(name) ? Path.Combine(Folder, name) : null;

    public void TryDelete(string? name)
    {
        if (PathFor(name) is not { } path) return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The picture shown for a product: its photo, or the generic drawing.</summary>
public static class ProductArtwork
{
    public static string For(Product product) => string.IsNullOrEmpty(product.PhotoFileName)
        ? "/images/products/producto.svg"
        : $"/Productos/Foto?id={product.Id}&v={product.PhotoFileName[..8]}";
}
