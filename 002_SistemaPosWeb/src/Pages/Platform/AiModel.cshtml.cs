/*
 * Lets a platform owner manage the global AI provider settings (provider, model, base URL, API key
 * and an enabled flag) through PlatformAiSettingsService. A save needs every field filled in. A
 * separate handler lists the provider's models by calling its /models endpoint with a bearer key,
 * and another handler clears the stored settings.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Services;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SistemaPos.Web.Pages.Platform;

[Authorize(Policy = "PlatformOwner")]
public sealed class AiModel(PlatformAiSettingsService settings) : PageModel
{
    public PlatformAiSettingsService.Settings Current { get; private set; } = default!;

    public async Task OnGetAsync()
    {
        Current = await settings.LoadAsync();
    }

    public async Task<IActionResult> OnPostSaveAsync(string provider, string model, string baseUrl, string apiKey, bool enabled = true)
    {
        // A blank key or "***" reuses the stored key, so the form can be resubmitted without
        // retyping it.
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "***")
        {
            apiKey = await settings.GetApiKeyAsync() ?? "";
        }

        if (string.IsNullOrWhiteSpace(provider)
            || string.IsNullOrWhiteSpace(model)
            || string.IsNullOrWhiteSpace(baseUrl)
            || string.IsNullOrWhiteSpace(apiKey))
        {
            // If any field is missing, the page is re-rendered and nothing is saved.
            return Page();
        }

        await settings.SaveAsync(provider, model, baseUrl, apiKey, enabled);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostModelsAsync(string provider, string baseUrl, string apiKey)
    {
        // A typed key is trimmed and used, so models can be listed before saving; otherwise the
        // stored key is used.
        var authKey = string.IsNullOrWhiteSpace(apiKey)
            ? await settings.GetApiKeyAsync()
            : apiKey.Trim();

        if (string.IsNullOrWhiteSpace(authKey))
        {
            return BadRequest(new { error = "Primero ingresa o guarda la API key." });
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Trailing slashes are trimmed, so a base URL ending in "/v1/" or in "/v1" both request
        // "/v1/models".
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authKey);

        using var response = await client.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The provider's status code is passed through, but its body is replaced with a fixed
            // message.
            return StatusCode((int)response.StatusCode, new { error = "El proveedor no pudo entregar los modelos." });
        }

        using var json = JsonDocument.Parse(payload);
        // Only the "data" property of the response is returned, or an empty array if it is absent.
        // Clone detaches the element from the JsonDocument, which is disposed when the method
        // returns.
        var data = json.RootElement.TryGetProperty("data", out var list)
            ? list.Clone()
            : JsonDocument.Parse("[]").RootElement.Clone();

        return new JsonResult(new { data });
    }

    public async Task<IActionResult> OnPostClearAsync()
    {
        await settings.ClearAsync();
        return RedirectToPage();
    }
}
