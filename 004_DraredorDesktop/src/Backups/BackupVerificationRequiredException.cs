namespace Draredor.Desktop;

// A protected backup that this equipment and profile cannot open by itself, or a recovery code
// that does not match it. The local server throws it; the shell asks for the code and tries again.
public sealed class BackupVerificationRequiredException(string message) : Exception(message);
