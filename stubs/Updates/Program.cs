// Runs the update feed stand-in (UpdateFeed.cs) until stopped (Ctrl+C):
//   dotnet run --project stubs/Updates -- <port> <version> <installer file> [notes]
if (args.Length < 3) { Console.Error.WriteLine("Uso: <puerto> <versión> <instalador> [notas]"); return 1; }
using var feed = new Draredor.Stubs.UpdateFeed(int.Parse(args[0]), args[1], args.Length > 3 ? args[3] : "Mejoras de prueba.", Path.GetFullPath(args[2]));
Console.WriteLine("DRAREDOR_UPDATES_URL=" + feed.Feed);
await Task.Delay(Timeout.Infinite);
return 0;
