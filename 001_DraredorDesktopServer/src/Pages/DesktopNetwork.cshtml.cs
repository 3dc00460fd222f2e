/*
 * Administrators use this page to run this machine as a network host for other cash registers:
 * they turn hosting on or off, set the port, invite devices and unlink them. Each handler first
 * redirects to /Desktop when no tenant is selected, then calls Load so it works on the settings
 * file as it is now on disk. Changes are written straight back with Save. An invite stores only a
 * hash of the new device's token and shows the full invitation once, in that same response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Desktop.Network;
using SistemaPos.Web.Tenancy;
using System.Security.Cryptography;

namespace Draredor.Desktop.Server.Pages;

[Authorize(Roles = "Administrador")]
public sealed class DesktopNetworkModel : PageModel
{
    private readonly LocalFiles files;
    private readonly TenantContext tenant;
    private readonly NetworkRuntime runtime;

    public DesktopNetworkModel(LocalFiles files, TenantContext tenant, NetworkRuntime runtime)
    {
        this.files = files;
        this.tenant = tenant;
        this.runtime = runtime;
        Settings = new NetworkHostSettings();
        Addresses = new();
    }

    public NetworkHostSettings Settings { get; private set; }
    /// <summary>
    /// The settings file holds devices for every tenant, so the list is filtered to the current
    /// tenant on each read.
    /// </summary>
    public List<NetworkDevice> Devices => Settings.Devices.Where(d => d.Tenant == tenant.Id).ToList();
    public List<string> Addresses { get; private set; }
    public string? Invitation { get; private set; }
    /// <summary>
    /// A port change only needs a restart while hosting is on. For example, if the runtime is
    /// enabled on 8743 and the saved port is 9000, this is true. If both the saved and running
    /// states are disabled, a different saved port gives false.
    /// </summary>
    public bool RestartRequired => Settings.Enabled != runtime.Enabled || (Settings.Enabled && Settings.Port != runtime.Port);
    [TempData]
    public string? Notice { get; set; }

    /// <summary>
    /// Replaces the defaults set in the constructor. Addresses also serves as the list of allowed
    /// hosts in OnPostInvite.
    /// </summary>
    private void Load()
    {
        Settings = NetworkHostSettings.Load(files.Root);
        Addresses = LocalNetwork.Addresses();
    }

    public IActionResult OnGet()
    {
        if (tenant.Current == null) return Redirect("/Desktop");
        Load();
        return Page();
    }

    public IActionResult OnPostSave(bool enabled = false, int port = 8743)
    {
        if (tenant.Current == null) return Redirect("/Desktop");
        Load();
        // Ports below 1024 are refused, as are values above 65535. The settings are left
        // unchanged.
        if (port is < 1024 or > 65535)
        {
            Notice = "El puerto debe estar entre 1024 y 65535.";
            return RedirectToPage();
        }
        // When enabling, the certificate is obtained and disposed at once. If that throws, the
        // settings below are never saved.
        if (enabled) using (LocalNetwork.Certificate(files.Root)) { }
        Settings.Enabled = enabled;
        Settings.Port = port;
        Settings.Save(files.Root);
        Notice = "Configuración guardada. Reinicia la caja principal para aplicar los cambios de conexión.";
        return RedirectToPage();
    }

    public IActionResult OnPostInvite(string name, string address)
    {
        if (tenant.Current == null) return Redirect("/Desktop");
        Load();
        if (!Settings.Enabled)
        {
            Notice = "Activa primero la caja principal.";
            return RedirectToPage();
        }
        name = name?.Trim() ?? "";
        // The address must be one this machine reported in Load. Any other posted value is
        // rejected, as is a name that is blank after trimming or longer than 60 characters.
        if (string.IsNullOrEmpty(name) || name.Length > 60 || address is null || !Addresses.Contains(address))
        {
            Notice = "Escribe un nombre y selecciona una dirección de este equipo.";
            return RedirectToPage();
        }
        // 32 random bytes make a 64-character hex token. Only its hash is kept on the device
        // record.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        NetworkDevice device = new()
        {
            Tenant = tenant.Id,
            Slug = tenant.Current.Slug,
            Name = name,
            TokenHash = NetworkConnection.Hash(token)
        };
        Settings.Devices.Add(device);
        Settings.Save(files.Root);
        // The invitation carries the SHA-256 hash of this certificate alongside the host, port and
        // token.
        using var certificate = LocalNetwork.Certificate(files.Root);
        NetworkConnection invitation = new()
        {
            Host = address,
            Port = Settings.Port,
            Slug = device.Slug,
            Name = device.Name,
            Device = device.Id,
            Token = token,
            Fingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256)
        };
        Invitation = invitation.Invitation();
        // Returns the page instead of redirecting, so the plaintext token exists only in this
        // response.
        return Page();
    }

    public IActionResult OnPostRevoke(Guid id)
    {
        if (tenant.Current == null) return Redirect("/Desktop");
        Load();
        // Matching on tenant as well as id means a device of another tenant is never found. An
        // unknown id just redirects with no notice, and a found device is marked revoked rather
        // than removed.
        var device = Settings.Devices.SingleOrDefault(d => d.Id == id && d.Tenant == tenant.Id);
        if (device != null)
        {
            device.Revoked = true;
            Settings.Save(files.Root);
            Notice = "Caja desvinculada. Ya no podrá conectarse a este negocio.";
        }
        return RedirectToPage();
    }
}
