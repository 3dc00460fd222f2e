/*
 * Holds one backup file's listing data and formats its date in Bogotá time and its size for
 * display.
 */
namespace Draredor.Desktop.Server.Pages;

public sealed record BackupCopy(string Name, DateTime CreatedUtc, long Bytes, string Kind)
{
    public bool Protected => Name.EndsWith(".draredor", StringComparison.OrdinalIgnoreCase);
    public string Date => TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(CreatedUtc, DateTimeKind.Utc),
            TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"))
        .ToString("dd/MM/yyyy · HH:mm");
    /// <summary>
    /// Sizes below 1 GiB show in MB: 5242880 bytes gives "5 MB", and 1610612736 bytes gives "1.5
    /// GB".
    /// </summary>
    public string Size => Bytes < 1024 * 1024 * 1024
        ? $"{Bytes / 1048576.0:0.#} MB"
        : $"{Bytes / 1073741824.0:0.#} GB";
}
