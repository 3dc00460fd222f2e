/*
 * Tests the desktop server's backups end to end, and each test starts its own LocalServer so
 * backup folders never mix. Files, WaitForAsync and Count look at the server's data folder
 * directly. The backup runs also go through the standalone executable (LocalServer.Run), which
 * reports its result in exit codes: 0 for success, 1 when the server still holds the data, and 2
 * when a recovery code is needed or wrong. Scheduled and startup backups are checked by polling
 * the Backups folder, because they happen on the server's own timer.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>
/// The desktop server's backups, each on its own server: the data folder is the machine's, and the
/// profile (XDG_DATA_HOME) holds the key that opens its backups without a recovery code.
/// </summary>
public sealed class DesktopBackupTests
{
    /// <summary>
    /// Returns bare file names, or an empty array when no Backups folder has been made yet.
    /// </summary>
    private static string[] Files(LocalServer server, string pattern) =>
        Directory.Exists(Path.Combine(server.Data, "Backups"))
            ? Directory.GetFiles(Path.Combine(server.Data, "Backups"), pattern).Select(file => Path.GetFileName(file)!).ToArray() : [];

    /// <summary>
    /// Polls every 500 ms until done() holds or the deadline passes. It then asserts done() once
    /// more, so a success in the last interval still passes.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> done, int seconds)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < deadline;) await Task.Delay(500);
        Assert.True(done(), "Timed out");
    }

    /// <summary>
    /// The sale's id comes from the receiptId in the point-of-sale redirect.
    /// </summary>
    private static long SaleId(HttpResponseMessage sold) => long.Parse(Regex.Match(sold.Location(), "receiptId=(\\d+)").Groups[1].Value);

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, so the cast to long holds. Each call opens and
    /// disposes its own connection.
    /// </summary>
    private static long Count(LocalServer server, string sql)
    {
        using var db = server.Database();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }

    [Fact]
    public async Task A_manual_backup_is_made_listed_and_downloaded()
    {
        using var server = new LocalServer();
        // The backup API answers with JSON whose "path" is the full path of the new file.
        var made = JsonDocument.Parse(await (await server.Browser().PostAsync("/desktop/api/backup", null)).Content.ReadAsStringAsync()).RootElement.GetProperty("path").GetString()!;
        Assert.Equal(Path.Combine(server.Data, "Backups"), Path.GetDirectoryName(made));
        Assert.Matches("^Draredor-Manual-.*\\.draredor$", Path.GetFileName(made));

        var page = server.Browser();
        var created = await page.PostFormAsync("/DesktopBackups", [], "/DesktopBackups?handler=Create");
        Assert.Equal("/DesktopBackups", created.Location());
        var list = await (await page.GetAsync("/DesktopBackups")).TextAsync();
        Assert.Contains("Tu respaldo está listo", list);
        var names = Files(server, "Draredor-Manual-*.draredor");
        // There are two manual backups: one from the API call above and one from the page's Create
        // handler.
        Assert.Equal(2, names.Length);
        foreach (var name in names) Assert.Contains(name, list);

        var download = await page.GetAsync("/DesktopBackups?handler=Download&name=" + Path.GetFileName(made));
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(await File.ReadAllBytesAsync(made), await download.Content.ReadAsByteArrayAsync());
        // A name carrying a relative path is answered 404, even though it points back into the
        // same Backups folder.
        Assert.Equal(HttpStatusCode.NotFound, (await page.GetAsync("/DesktopBackups?handler=Download&name=" + Uri.EscapeDataString("../Backups/" + Path.GetFileName(made)))).StatusCode);
    }

    [Fact]
    public async Task The_schedule_saves_and_a_due_daily_backup_is_made_keeping_only_the_newest()
    {
        using var server = new LocalServer();
        var backups = Directory.CreateDirectory(Path.Combine(server.Data, "Backups")).FullName;
        // Three dailies from earlier days, oldest first.
        for (var day = 3; day >= 1; day--)
        {
            var old = Path.Combine(backups, $"Draredor-Diario-old{day}.draredor");
            await File.WriteAllTextAsync(old, "copia anterior");
            // Days 3, 2 and 1 give old3, old2 and old1 ages of 4, 3 and 2 days, so old1 is the
            // newest of the three.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-day - 1));
        }
        var page = server.Browser();
        // With KeepDaily 2, the server may keep only two daily backups after it makes a new one.
        var saved = await page.PostFormAsync("/DesktopBackups", new() { ["Enabled"] = "true", ["Time"] = "00:00", ["KeepDaily"] = "2" }, "/DesktopBackups?handler=Save");
        Assert.Equal("/DesktopBackups", saved.Location());
        var form = await (await page.GetAsync("/DesktopBackups")).TextAsync();
        Assert.Contains("Preferencias de respaldo guardadas.", form);
        Assert.Contains("value=\"00:00\"", form);

        // 00:00 in Bogotá has always passed today, so the daily backup is due at the next check.
        await WaitForAsync(() => Files(server, "Draredor-Diario-*.draredor").Length == 2 && Files(server, "Draredor-Diario-2*.draredor").Length == 1, 60);
        // Pruning kept the newest old file and deleted old2 and old3.
        Assert.Equal(["Draredor-Diario-old1.draredor"], Files(server, "Draredor-Diario-old*"));
        // The diagnostics report shows no backup error after the scheduled run.
        Assert.Null(JsonDocument.Parse(await server.Browser().GetStringAsync("/desktop/api/diagnostics")).RootElement.GetProperty("backup").GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_time_that_is_not_HH_mm_or_a_count_out_of_1_to_90_is_refused()
    {
        using var server = new LocalServer();
        var page = server.Browser();
        // The refused inputs are an hour without a leading zero, hour 24, and keep counts of 0 and
        // 91, which fall outside 1–90.
        foreach (var (time, keep) in new[] { ("7:30", "14"), ("24:00", "14"), ("07:30", "0"), ("07:30", "91") })
        {
            var refused = await page.PostFormAsync("/DesktopBackups", new() { ["Enabled"] = "true", ["Time"] = time, ["KeepDaily"] = keep }, "/DesktopBackups?handler=Save");
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
            Assert.Contains("Revisa la hora y el número de respaldos (entre 1 y 90).", await refused.TextAsync());
        }
        // No refused save writes the schedule file.
        Assert.False(File.Exists(Path.Combine(server.Data, "Backups", "schedule.json")));
    }

    [Fact]
    public async Task The_start_makes_the_daily_backup_missed_while_the_app_was_closed()
    {
        using var first = new LocalServer();
        await new DesktopServerTests(first).BusinessAsync("Tienda Arranque", "tienda-arranque");
        // The dailies the first run made are deleted after it stops, so any daily found on the
        // restart was made by that restart.
        first.Stop();
        foreach (var daily in Files(first, "Draredor-Diario-*")) File.Delete(Path.Combine(first.Data, "Backups", daily));

        // The automatic check waits 10 seconds after the start, so a copy there at the ready line
        // was made by the start itself.
        using var again = new LocalServer(false, first.Data, first.Profile);
        Assert.Single(Files(again, "Draredor-Diario-*.draredor"));
    }

    [Fact]
    public async Task The_before_update_backup_makes_its_file_and_exits_0()
    {
        using var server = new LocalServer();
        await new DesktopServerTests(server).BusinessAsync("Tienda Actualiza", "tienda-actualiza");
        server.Stop();
        // A new profile, whose data folder (XDG_DATA_HOME) is not made yet, keeps the key ring.
        var profile = Path.Combine(server.Profile, "nuevo");
        var (exit, output, _) = LocalServer.Run(server.Data, profile, null, "--backup-before-update");
        Assert.Equal(0, exit);
        Assert.Matches("^Draredor-AntesDeActualizar-.*\\.draredor$", Path.GetFileName(output));
        Assert.True(File.Exists(output));
        Assert.True(Directory.Exists(Path.Combine(profile, "Draredor", "BackupKeys")));
        // A different, empty profile lacks the key, so reading the recovery code ends with exit
        // code 2.
        Assert.Equal(2, LocalServer.Run(server.Data, Path.Combine(server.Profile, "otro"), null, "--backup-recovery-code", output).Exit);

        // With no data to back up the installer gets a failure and keeps the old version.
        var empty = Directory.CreateTempSubdirectory("pos-desktop-").FullName;
        // A new empty folder has no data to back up.
        Assert.NotEqual(0, LocalServer.Run(empty, server.Profile, null, "--backup-before-update").Exit);
        Directory.Delete(empty, true);
    }

    [Fact]
    public async Task An_old_zip_backup_is_protected_in_place()
    {
        using var first = new LocalServer();
        first.Stop();
        // Builds an older-format backup by hand: a zip with a backup.json manifest and a copy of
        // the database.
        var zip = Path.Combine(Directory.CreateDirectory(Path.Combine(first.Data, "Backups")).FullName, "Draredor-Manual-antiguo.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var manifest = new StreamWriter(archive.CreateEntry("backup.json").Open()))
                manifest.Write("{\"format\":\"draredor-local-backup\",\"version\":1}");
            archive.CreateEntryFromFile(Path.Combine(first.Data, "App_Data", "pos.db"), "App_Data/pos.db");
        }
        var made = DateTime.UtcNow.AddDays(-30);
        // Dated 30 days back so the test can check that the protected copy keeps the same time.
        File.SetLastWriteTimeUtc(zip, made);

        using var server = new LocalServer(false, first.Data, first.Profile);
        var protectedCopy = Path.ChangeExtension(zip, ".draredor");
        // The zip disappears once the server has rewritten it as a .draredor file beside it.
        await WaitForAsync(() => !File.Exists(zip), 40);
        Assert.Equal(made, File.GetLastWriteTimeUtc(protectedCopy));
        // The rewritten copy opens with this profile's key, as the exit code 0 shows.
        Assert.Equal(0, LocalServer.Run(server.Data, server.Profile, null, "--backup-recovery-code", protectedCopy).Exit);
    }

    [Fact]
    public async Task A_backup_opens_with_its_recovery_code_on_another_profile_and_a_restore_brings_back_its_sales()
    {
        using var server = new LocalServer();
        var store = await new DesktopServerTests(server).BusinessAsync("Tienda Respaldo", "tienda-respaldo");
        var product = await DesktopServerTests.SampleProductAsync(store);
        // One sale is made before the backup and one after, so the restore can be checked by which
        // sale survives.
        var before = SaleId(await PointOfSaleTests.SellAsync(store, [new { productId = product, quantity = 1 }], "cash", "10000"));
        var archive = JsonDocument.Parse(await (await server.Browser().PostAsync("/desktop/api/backup", null)).Content.ReadAsStringAsync()).RootElement.GetProperty("path").GetString()!;
        var after = SaleId(await PointOfSaleTests.SellAsync(store, [new { productId = product, quantity = 1 }], "cash", "10000"));

        var (exit, code, _) = LocalServer.Run(server.Data, server.Profile, null, "--backup-recovery-code", archive);
        Assert.Equal(0, exit);
        // The code is eight groups of eight uppercase hexadecimal digits joined by hyphens.
        Assert.Matches("^([0-9A-F]{8}-){7}[0-9A-F]{8}$", code);
        // The running server holds the data folder.
        Assert.Equal(1, LocalServer.Run(server.Data, server.Profile, code, "--restore", archive).Exit);
        server.Stop();

        var other = Directory.CreateTempSubdirectory("pos-profile-").FullName;
        var asks = LocalServer.Run(server.Data, other, null, "--restore", archive);
        Assert.Equal((2, "Esta copia se creó en otro equipo o perfil de Windows."), (asks.Exit, asks.Error));
        // Flips only the last character between 0 and 1, so the result always differs from the
        // real code.
        var wrong = code[..^1] + (code[^1] == '0' ? '1' : '0');
        var refused = LocalServer.Run(server.Data, other, wrong, "--restore", archive);
        Assert.Equal((2, "El código de recuperación no corresponde a esta copia."), (refused.Exit, refused.Error));
        // The restore succeeds only once the right code is given on the foreign profile.
        Assert.Equal(0, LocalServer.Run(server.Data, other, code, "--restore", archive).Exit);
        Directory.Delete(other, true);

        // The later sale is gone and the earlier one is back. Exactly one
        // App_Data.before-restore-* folder is left beside the data.
        Assert.Equal(0, Count(server, $"SELECT COUNT(*) FROM Sales WHERE Id = {after}"));
        Assert.Equal(1, Count(server, $"SELECT COUNT(*) FROM Sales WHERE Id = {before}"));
        Assert.Single(Directory.GetDirectories(server.Data, "App_Data.before-restore-*"));
        using var restored = new LocalServer(false, server.Data, server.Profile);
        Assert.Contains("Tienda Respaldo", await restored.Browser().GetStringAsync("/Desktop"));
    }

    [Fact]
    public async Task A_hidden_business_comes_back_from_the_restore_page()
    {
        using var server = new LocalServer();
        var store = await new DesktopServerTests(server).BusinessAsync("Tienda Vuelve", "tienda-vuelve");
        var picker = server.Browser();
        // Finds the Hide form that follows the business's name. The action is HTML-encoded in the
        // page, so it is decoded before posting.
        var hide = Regex.Match(await picker.GetStringAsync("/Desktop"), "Tienda Vuelve</strong>[\\s\\S]*?action=\"([^\"]*handler=Hide)\"").Groups[1].Value;
        await picker.PostFormAsync("/Desktop", [], WebUtility.HtmlDecode(hide));
        Assert.DoesNotContain("Tienda Vuelve", await picker.GetStringAsync("/Desktop"));

        var hidden = await picker.GetStringAsync("/DesktopRestore");
        // The restore page lists hidden businesses the same way, and the first form after the name
        // is taken.
        var restore = Regex.Match(hidden, "Tienda Vuelve</strong>[\\s\\S]*?action=\"([^\"]*)\"").Groups[1].Value;
        var restored = await picker.PostFormAsync("/DesktopRestore", [], WebUtility.HtmlDecode(restore));
        Assert.Equal("/Desktop", restored.Location());
        var page = await (await picker.GetAsync("/Desktop")).TextAsync();
        Assert.Contains("Negocio restaurado en este equipo.", page);
        Assert.Contains("Tienda Vuelve", page);
        // Once the only hidden business is restored, the restore page has nothing left to list.
        Assert.Contains("No hay negocios ocultos", await (await picker.GetAsync("/DesktopRestore")).TextAsync());
    }
}
