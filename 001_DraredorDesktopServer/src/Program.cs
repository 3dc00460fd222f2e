namespace Draredor.Desktop.Server;

// The installer runs "Draredor.LocalServer.exe --backup-before-update"; the shell starts it with no
// arguments, and with the server stopped runs "--restore <archive>" (the recovery code, if any, in
// DRAREDOR_RECOVERY_CODE) and "--backup-recovery-code <archive>" (the code on the output). These
// use DRAREDOR_LOCAL_DATA and need no token. Exit codes: 0 done, 1 failed, 2 the copy needs its
// recovery code (BackupVerificationRequiredException, message on the error output).
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var files = new LocalFiles(DesktopServer.DataRoot);
        try
        {
            switch (args)
            {
                case ["--backup-before-update"]:
                    Console.WriteLine(await new BackupService(files).CreateAsync(BackupKind.BeforeUpdate));
                    return 0;
                case ["--backup-recovery-code", var archive]:
                    Console.WriteLine(await BackupProtection.RecoveryCodeAsync(archive));
                    return 0;
                case ["--restore", var archive]:
                    await RestoreService.RestoreAsync(files.Root, archive, Environment.GetEnvironmentVariable("DRAREDOR_RECOVERY_CODE"));
                    return 0;
            }
        }
        catch (BackupVerificationRequiredException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        await DesktopServer.RunAsync(args);
        return 0;
    }
}
