namespace Draredor.Desktop.Server;

// The installer runs "Draredor.LocalServer.exe --backup-before-update"; the shell starts it with no
// arguments.
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Contains("--backup-before-update"))
        {
            Console.Error.WriteLine("El respaldo antes de actualizar todavía no está disponible.");
            return 1;
        }
        await DesktopServer.RunAsync(args);
        return 0;
    }
}
