// STAND-IN, not part of the product: a plain loopback replacement for the outside AI provider
// (z.ai, OpenAI and the like) that Configuracion/Inteligencia, Asistente, AsistenteEmpleados and
// Platform/AiModel reach through their stored BaseUrl. It answers the two OpenAI-style calls those
// pages make, `GET {BaseUrl}/models` and `POST {BaseUrl}/chat/completions`, under any path prefix.
// Settings: ApiKey (the Bearer key it accepts; blank accepts any non-empty key) and Models
// (comma-separated model ids). The answer is worked out from the request's messages.
using System.Text.Json;

namespace Draredor.Stubs.AiProvider;

public static class AiProviderStub
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var apiKey = app.Configuration["ApiKey"];
        // With no Models setting the list holds only this one id, where a real provider lists the
        // models open to the key.
        var models = (app.Configuration["Models"] ?? "stand-in-chat").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        app.Run(async context =>
        {
            var path = context.Request.Path.Value ?? "";
            var bearer = context.Request.Headers.Authorization.ToString();
            var key = bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer[7..].Trim() : "";
            if (key.Length == 0 || (!string.IsNullOrEmpty(apiKey) && key != apiKey))
            {
                await Error(context, 401, "invalid_api_key", "Incorrect API key provided.");
                return;
            }
            if (HttpMethods.IsGet(context.Request.Method) && path.EndsWith("/models", StringComparison.Ordinal))
            {
                // Every model gets the stub's start time as its created stamp, where the real list
                // gives each model its own.
                await context.Response.WriteAsJsonAsync(new { @object = "list", data = models.Select(id => new { id, @object = "model", created = started, owned_by = "stand-in" }) });
                return;
            }
            if (!HttpMethods.IsPost(context.Request.Method) || !path.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                await Error(context, 404, "not_found", $"Unknown path {context.Request.Method} {path}.");
                return;
            }
            JsonElement request;
            try { request = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement; }
            catch (JsonException) { await Error(context, 400, "invalid_json", "The body is not JSON."); return; }
            var model = request.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            if (!models.Contains(model))
            {
                await Error(context, 404, "model_not_found", $"The model '{model}' does not exist.");
                return;
            }
            var messages = request.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(x => (Role: x.GetProperty("role").GetString() ?? "", Content: x.GetProperty("content").GetString() ?? "")).ToList()
                : [];
            var question = messages.LastOrDefault(x => x.Role == "user").Content;
            if (string.IsNullOrWhiteSpace(question))
            {
                await Error(context, 400, "invalid_request_error", "messages must hold a user message.");
                return;
            }
            var system = messages.Where(x => x.Role == "system").ToList();
            // The top-level fields of any JSON object that a system message carries (the business summary).
            var fields = system.Select(x => x.Content.IndexOf('{') is var at and >= 0 ? TopLevelFields(x.Content[at..]) : []).SelectMany(x => x).ToList();
            var answer = $"Respuesta a «{question.Trim()}» con {system.Count} mensaje(s) de contexto ({system.Sum(x => x.Content.Length)} caracteres)"
                + (fields.Count > 0 ? $"; datos recibidos: {string.Join(", ", fields)}." : ".");
            // Token counts are a length-over-four estimate, not a tokenizer's count: 10 characters
            // of messages give 10/4+1 = 3 prompt tokens.
            var promptTokens = messages.Sum(x => x.Content.Length) / 4 + 1;
            // Fields such as stream, temperature or max_tokens are ignored: the reply is always
            // one whole JSON completion, never an event stream.
            await context.Response.WriteAsJsonAsync(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = answer.Length / 4 + 1, total_tokens = promptTokens + answer.Length / 4 + 1 }
            });
        });
        return app;
    }

    private static IEnumerable<string> TopLevelFields(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.EnumerateObject().Select(x => x.Name).ToList() : [];
        }
        catch (JsonException) { return []; }
    }

    private static Task Error(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error = new { message, type = "invalid_request_error", code } });
    }
}
