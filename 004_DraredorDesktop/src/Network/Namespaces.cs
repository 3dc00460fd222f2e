// Named by MainWindow.PrimaryDiagnostics's usings; nothing in them is used yet.
namespace Draredor.Desktop.Pairing { }
namespace Draredor.Desktop.Network.Management { }
