using System.Net;
using System.Text.Json;
using Draredor.Desktop;
using Xunit;

namespace Draredor.Desktop.Tests;

/// <summary>
/// The shell's start of its server (LocalProcess), under Mono: the built server under server/,
/// started as a child process with a fresh token.
/// </summary>
[Collection("Shell windows")]
public sealed class LocalProcessTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "pos-shell-" + Guid.NewGuid().ToString("N"));

    /// <summary>A server process on its own data folder, as the shell makes it (DRAREDOR_LOCAL_DATA).</summary>
    private LocalProcess Server(bool training)
    {
        Environment.SetEnvironmentVariable("DRAREDOR_LOCAL_DATA", data);
        return new LocalProcess(training);
    }

    private static async Task<HttpResponseMessage> GetAsync(Uri address, string path, string? token)
    {
        using var client = new HttpClient { BaseAddress = address };
        if (token is not null) client.DefaultRequestHeaders.Add("X-Draredor-Desktop", token);
        return await client.GetAsync(path);
    }

    [Fact]
    public async Task The_shell_starts_its_server_which_answers_health_with_its_token_and_stops_with_it()
    {
        var server = Server(false);
        await server.StartAsync();
        var address = server.Address!;
        Assert.Equal("127.0.0.1", address.Host);
        Assert.True(server.Token.Length >= 32);
        var health = await GetAsync(address, "/desktop/api/health", server.Token);
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.True(JsonDocument.Parse(await health.Content.ReadAsStringAsync()).RootElement.GetProperty("ready").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync(address, "/desktop/api/health", null)).StatusCode);
        Assert.Equal("local", (await server.DiagnosticsAsync()).Mode);

        server.Dispose();
        Assert.Null(server.Address);
        await Assert.ThrowsAnyAsync<Exception>(() => GetAsync(address, "/desktop/api/health", server.Token));
    }

    [Fact]
    public async Task The_training_server_runs_on_its_own_data_and_hands_out_the_practice_sign_in()
    {
        using var server = Server(true);
        await server.StartAsync();
        Assert.Equal(Path.Combine(data, "Capacitacion"), server.DataRoot);
        Assert.True(File.Exists(Path.Combine(data, "Capacitacion", "App_Data", "pos.db")));
        Assert.False(Directory.Exists(Path.Combine(data, "App_Data")));
        Assert.Equal("training", (await server.DiagnosticsAsync()).Mode);
        var entry = new Uri(await server.TrainingEntryAsync());
        Assert.Equal("capacitacion.localhost", entry.Host);
        Assert.Equal("/DesktopImportLogin", entry.AbsolutePath);
    }

    [Fact]
    public async Task A_server_that_cannot_start_gives_the_shell_its_reason()
    {
        Directory.CreateDirectory(Path.Combine(data, "Network"));
        File.WriteAllText(Path.Combine(data, "Network", "client.json"), "{\"Host\":\"127.0.0.1\"}");
        using var server = Server(false);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(server.StartAsync);
        Assert.StartsWith("No se pudo iniciar el servidor local de Draredor. La conexión de red local no es válida.", error.Message);
        Assert.Null(server.Address);
    }

    public void Dispose()
    {
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
