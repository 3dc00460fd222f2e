/*
 * Tests desktop updating on temporary folders. The release check and the verified download read a
 * local update feed whose address is put in DRAREDOR_UPDATES_URL. InstallerEngine is built on
 * folders under one random temp root, with the business data under the folder named by
 * DRAREDOR_LOCAL_DATA. Helpers set up each piece before a test runs the check, download or
 * install: a feed on a free loopback port, an installer file, an in-memory zip payload and a
 * pos.db file. The tests change process-wide environment variables, so the class sits in the
 * DRAREDOR_LOCAL_DATA collection, whose tests xUnit runs one at a time. Dispose clears the feed
 * address and removes the root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Draredor.Desktop.Installer;
using Draredor.Desktop.Updates;
using Draredor.Stubs;
using Xunit;

namespace Draredor.Desktop.Tests;

/// <summary>
/// Desktop updates under Mono: the release check and the installer's download against the feed
/// stand-in (stubs/Updates), and the installer through InstallerEngine's seams (its folders, its
/// payload, the WebView2 check), with the server's before-update backup on DRAREDOR_LOCAL_DATA.
/// </summary>
[Collection("DRAREDOR_LOCAL_DATA")]
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Every path the tests touch lives under this folder, and its name is unique per instance.
    /// xUnit makes a new instance for each test, so tests never share files, and Dispose deletes
    /// the folder recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "pos-update-" + Guid.NewGuid().ToString("N"));
    private string Programs => Path.Combine(root, "Programs");
    private string Data => Path.Combine(root, "Data");
    private string Current => Path.Combine(Programs, "current.txt");

    /// <summary>
    /// Finds a free port by starting a loopback listener on port 0, reading the port the system
    /// chose and releasing it. It then starts the feed on that port, offering the given version,
    /// the fixed notes and the installer file. The feed's address goes into DRAREDOR_UPDATES_URL,
    /// and each test builds DesktopUpdates only after this call.
    /// </summary>
    private UpdateFeed Feed(string version, string installer)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var feed = new UpdateFeed(port, version, "Cierre de caja más rápido.", installer);
        Environment.SetEnvironmentVariable("DRAREDOR_UPDATES_URL", feed.Feed);
        return feed;
    }

    /// <summary>
    /// Creates the root first, since nothing else may have yet. The download test compares the
    /// served bytes with this content, and later rewrites the file so that it no longer matches the
    /// release that was checked.
    /// </summary>
    private string Installer(string content)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "installer.exe");
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>The installer on its own folders with data on DRAREDOR_LOCAL_DATA; the payload is the built desktop.zip unless given.</summary>
    private InstallerEngine Engine(Func<Stream>? payload = null)
    {
        // Set before the engine is built, so the backup in the install test lands under Data.
        Environment.SetEnvironmentVariable("DRAREDOR_LOCAL_DATA", Data);
        Directory.CreateDirectory(Programs);
        // Programs, Desktop and Start under the root are passed as the engine's three locations,
        // and only Programs is created here. The last argument answers true.
        return new InstallerEngine(new InstallLocations(Programs, Path.Combine(root, "Desktop"), Path.Combine(root, "Start")), payload, () => true);
    }

    /// <summary>
    /// Returns a factory rather than a stream, so each install reads a fresh archive. Every named
    /// entry holds the single character x, which is enough for the engine's checks on which entries
    /// exist and where they point.
    /// </summary>
    private static Func<Stream> Zip(params string[] entries) => () =>
    {
        var stream = new MemoryStream();
        // leaveOpen is true, so disposing the archive finishes writing it without closing the
        // MemoryStream that is returned.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var entry in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("x");
        // Rewinds after writing; otherwise a reader would start at the end and see nothing.
        stream.Position = 0;
        return stream;
    };

    /// <summary>
    /// Places pos.db in Data/App_Data. The tests below show that an empty file lets the
    /// before-update backup succeed, while the text "not a database" makes it fail.
    /// </summary>
    private void Database(string content)
    {
        Directory.CreateDirectory(Path.Combine(Data, "App_Data"));
        File.WriteAllText(Path.Combine(Data, "App_Data", "pos.db"), content);
    }

    /// <summary>
    /// A Progress with no handler, so the install's progress reports go nowhere.
    /// </summary>
    private static readonly IProgress<InstallProgress> Quiet = new Progress<InstallProgress>();

    [Fact]
    public async Task The_shell_is_offered_a_newer_release_and_not_the_one_it_has()
    {
        // 99.1 is expected to be newer than the shell's own version, so the check returns a
        // release carrying the feed's version and notes.
        using (Feed("99.1", Installer("installer")))
        using (var updates = new DesktopUpdates())
        {
            var release = await updates.CheckAsync(CancellationToken.None);
            Assert.Equal("99.1", release!.Version);
            Assert.Equal("Cierre de caja más rápido.", release.Notes);
        }
        // Offering exactly the version, as Version.ToString writes it, of the assembly that holds
        // DesktopUpdates makes the check return null.
        using (Feed(typeof(DesktopUpdates).Assembly.GetName().Version!.ToString(), Installer("installer")))
        using (var updates = new DesktopUpdates())
            Assert.Null(await updates.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task The_update_window_keeps_the_installer_only_when_its_download_matches_the_release()
    {
        var installer = Installer("the new installer");
        using var feed = Feed("99.2", installer);
        using var updates = new DesktopUpdates();
        var release = (await updates.CheckAsync(CancellationToken.None))!;
        // Downloads the installer for the release just checked; the returned path holds the served
        // bytes.
        var path = await updates.DownloadAsync(release, new Progress<int>(), CancellationToken.None);
        Assert.Equal("the new installer", File.ReadAllText(path));

        // The release from the check still describes the old content, so the second download no
        // longer matches it. It throws InvalidDataException, and the file at the earlier path is
        // gone too.
        File.WriteAllText(installer, "a changed installer");
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release, new Progress<int>(), CancellationToken.None));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task The_installer_extracts_the_new_version_backs_up_the_data_and_writes_current_txt_last()
    {
        Database("");
        // With the default payload, the engine installs into a new folder under Programs/versions
        // and returns that folder.
        var installed = await Engine().InstallAsync(Quiet);

        Assert.Equal(Path.Combine(Programs, "versions"), Path.GetDirectoryName(installed));
        Assert.True(File.Exists(Path.Combine(installed, InstallerEngine.ExecutableName)));
        Assert.True(File.Exists(Path.Combine(installed, "server", "Draredor.LocalServer.exe")));
        // Exactly one backup with the before-update prefix and the .draredor extension is made
        // from the empty pos.db.
        Assert.Single(Directory.GetFiles(Path.Combine(Data, "Backups"), "Draredor-AntesDeActualizar-*.draredor"));
        // current.txt holds the full path of the new version's folder.
        Assert.Equal(installed, File.ReadAllText(Current));
    }

    [Fact]
    public async Task A_payload_without_the_server_or_with_an_entry_outside_its_folder_is_refused_and_current_txt_stays()
    {
        Directory.CreateDirectory(Programs);
        File.WriteAllText(Current, "previous");

        // This payload has the executable but no server/Draredor.LocalServer.exe, so it is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine(Zip(InstallerEngine.ExecutableName)).InstallAsync(Quiet));
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine(Zip(InstallerEngine.ExecutableName, "server/Draredor.LocalServer.exe", "../outside.txt")).InstallAsync(Quiet));

        // A version folder is Programs/versions/<name>, so ../outside.txt would resolve to
        // Programs/versions/outside.txt. The file is absent, and current.txt still names the
        // previous install after both refusals.
        Assert.False(File.Exists(Path.Combine(Programs, "versions", "outside.txt")));
        Assert.Equal("previous", File.ReadAllText(Current));
    }

    [Fact]
    public async Task A_failed_backup_stops_the_update_before_current_txt()
    {
        // pos.db holds plain text that the backup cannot handle, so InstallAsync throws
        // IOException before it changes current.txt.
        Database("not a database");
        Directory.CreateDirectory(Programs);
        File.WriteAllText(Current, "previous");

        await Assert.ThrowsAsync<IOException>(() => Engine().InstallAsync(Quiet));
        Assert.Equal("previous", File.ReadAllText(Current));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DRAREDOR_UPDATES_URL", null);
        // An IOException while deleting is ignored, so cleanup does not fail the test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
