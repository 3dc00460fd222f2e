namespace Draredor.Desktop.Network;

// LAN hosting of this till, kept in Network/host.json under the data root. No file means hosting
// is off.
public sealed class NetworkHostSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 8743;
    public List<NetworkDevice> Devices { get; set; } = new();

    static string FileName(string root) => Path.Combine(root, "Network", "host.json");

    public static NetworkHostSettings Load(string root) =>
        File.Exists(FileName(root)) ? NetworkFiles.Read<NetworkHostSettings>(FileName(root)) ?? new() : new();

    public void Save(string root) => NetworkFiles.Write(FileName(root), this);
}

// A till allowed to use this host; only the hash of its key is kept.
public sealed class NetworkDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid Tenant { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public bool Revoked { get; set; }
}
