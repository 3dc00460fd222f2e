using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using SistemaPos.Web.Data;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>
/// The web app through its own start, on SQLite in a temporary folder or on a fresh MariaDB
/// database, with helpers to post forms as a browser does.
/// </summary>
public sealed class WebStart : WebApplicationFactory<Program>
{
    private readonly string root = Directory.CreateTempSubdirectory("pos-web-").FullName;
    private readonly string? mariaDb;

    public WebStart(string provider = "Sqlite")
    {
        // A deployment has a web root: pages that save public images write under it.
        Directory.CreateDirectory(Path.Combine(root, "wwwroot"));
        if (provider == "MariaDb")
        {
            var server = Environment.GetEnvironmentVariable("ConnectionStrings__Pos")
                ?? throw new InvalidOperationException("ConnectionStrings__Pos is not set: .ci/run sets it after starting MariaDB.");
            mariaDb = new MySqlConnectionStringBuilder(server) { Database = "pos_tests_" + Guid.NewGuid().ToString("N")[..12] }.ConnectionString;
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development").UseContentRoot(root);
        if (mariaDb is null) builder.UseSetting("Database:Provider", "Sqlite");
        else builder.UseSetting("ConnectionStrings:Pos", mariaDb);
    }

    /// <summary>A browser on a store's address (null: the root address).</summary>
    public HttpClient Browser(string? slug = null) => CreateClient(new WebApplicationFactoryClientOptions
    {
        BaseAddress = new Uri(slug is null ? "http://localhost" : $"http://{slug}.localhost"),
        AllowAutoRedirect = false
    });

    public async Task RunAsync(Func<PosDbContext, Task> work)
    {
        await using var scope = Services.CreateAsyncScope();
        await work(scope.ServiceProvider.GetRequiredService<PosDbContext>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (mariaDb is not null && disposing)
        {
            var database = new MySqlConnectionStringBuilder(mariaDb).Database;
            using var connection = new MySqlConnection(new MySqlConnectionStringBuilder(mariaDb) { Database = "" }.ConnectionString);
            connection.Open();
            using var drop = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`", connection);
            drop.ExecuteNonQuery();
        }
        if (disposing) try { Directory.Delete(root, true); } catch (IOException) { }
    }
}

public static class BrowserForms
{
    /// <summary>GETs the page, then posts the fields with its antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient browser, string page, Dictionary<string, string> fields, string? action = null)
    {
        var token = await TokenAsync(browser, page);
        return await browser.PostAsync(action ?? page, new FormUrlEncodedContent(new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token }));
    }

    /// <summary>The antiforgery token of a form on the page.</summary>
    private static async Task<string> TokenAsync(HttpClient browser, string page)
    {
        var html = await (await browser.GetAsync(page)).Content.ReadAsStringAsync();
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.False(string.IsNullOrEmpty(token), "The page has no form token: " + page);
        return token;
    }

    /// <summary>Like PostFormAsync, as multipart with files (name, file name, bytes).</summary>
    public static async Task<HttpResponseMessage> PostMultipartAsync(this HttpClient browser, string page, Dictionary<string, string> fields, params (string Name, string FileName, byte[] Bytes)[] files)
    {
        var content = new MultipartFormDataContent { { new StringContent(await TokenAsync(browser, page)), "__RequestVerificationToken" } };
        foreach (var (name, value) in fields) content.Add(new StringContent(value), name);
        foreach (var (name, fileName, bytes) in files) content.Add(new ByteArrayContent(bytes), name, fileName);
        return await browser.PostAsync(page, content);
    }

    /// <summary>The page's text as a reader sees it (Razor encodes accented letters).</summary>
    public static async Task<string> TextAsync(this HttpResponseMessage response) => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    public static string Location(this HttpResponseMessage response)
    {
        Assert.True(response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found or HttpStatusCode.SeeOther, $"Expected a redirect, got {(int)response.StatusCode}: " + System.Text.RegularExpressions.Regex.Match(response.Content.ReadAsStringAsync().Result, "sispos-validation[^\\n]*").Value);
        return response.Headers.Location!.ToString();
    }
}
