/*
 * Exposes an API key decoded from an embedded Base64 constant as UTF-8 text.
 */
using System.Text;

namespace Draredor.Desktop.Server;

internal static class SystemAiDefaults
{
    private const string Encoded = "";

    public static string ApiKey => Encoding.UTF8.GetString(Convert.FromBase64String(Encoded));
}
