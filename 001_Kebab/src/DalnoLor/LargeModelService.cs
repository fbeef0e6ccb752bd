/*
 * Sends chat completions to an OpenAI-compatible /chat/completions endpoint built from the
 * overseer's current config. Endpoint reads the base URL, key and resolved model on every call, so
 * a settings change applies to the next request. Complete posts one request synchronously and
 * waits up to the given minutes. It folds every failure into an LLMResponse with Ok false instead
 * of throwing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

/// <summary>One model tier's endpoint.</summary>
public sealed class LargeModelEndpoint
{
    public string Model = "";
    public string BaseUrl = "";
    public string ApiKey = "";
    public bool SupportsVision;
    /// <summary>
    /// Only the base URL and model count; a missing API key does not make an endpoint unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(Model);
}

/// <summary>
/// The Large Model service behind /api/llm: chat completions on an OpenAI-compatible endpoint per
/// model tier. It has no settings of its own: every tier uses the overseer's endpoint settings
/// (base URL, key, and its model or the first one the endpoint lists); the VL tiers take images.
/// </summary>
public sealed class LargeModelService
{
    public static LargeModelService Default => _default.Value;
    private static readonly Lazy<LargeModelService> _default = new(() => new LargeModelService(() => Overseer.Default));

    /// <summary>
    /// One shared client with no timeout of its own; each call's limit comes from the
    /// CancellationTokenSource in Complete.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Func<Overseer> _overseer;

    public LargeModelService(Func<Overseer> overseer) => _overseer = overseer;

    public LargeModelEndpoint Endpoint(ModelType type)
    {
        var ov = _overseer();
        return new LargeModelEndpoint
        {
            BaseUrl = ov.Config.ApiBaseUrl ?? "",
            ApiKey = ov.Config.ApiKey ?? "",
            Model = ov.ResolveModel(),
            SupportsVision = type is ModelType.SmallVl or ModelType.BigVl
        };
    }

    /// <summary>
    /// One completion on the tier's endpoint. <paramref name="modelOverride"/> replaces the tier's
    /// model when set; the request gives up after <paramref name="timeoutMinutes"/>.
    /// </summary>
    public LLMResponse Complete(ModelType type, JsonArray messages, bool enableThinking, string? modelOverride, int timeoutMinutes)
    {
        var ep = Endpoint(type);
        var model = string.IsNullOrWhiteSpace(modelOverride) ? ep.Model : modelOverride;
        if (string.IsNullOrWhiteSpace(ep.BaseUrl) || string.IsNullOrWhiteSpace(model))
            return new LLMResponse { Ok = false, Error = $"{type} model unavailable (endpoint down? set the overseer model in settings)" };
        var cfg = _overseer().Config;
        // The messages are deep-cloned because a JsonNode that already has a parent cannot be
        // added to another, and this also leaves the caller's array untouched. max_tokens is
        // raised to at least 256, so a configured 100 sends 256.
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages.DeepClone(),
            ["temperature"] = cfg.Temperature,
            ["max_tokens"] = Math.Max(256, cfg.MaxTokens)
        };
        // Thinking is switched off through chat_template_kwargs only when asked. Otherwise the
        // field is left out and the server's default applies.
        if (!enableThinking)
            body["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ep.BaseUrl.TrimEnd('/') + "/chat/completions");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (!string.IsNullOrWhiteSpace(ep.ApiKey))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ep.ApiKey);
            // A timeout below one minute becomes one, so 0 still waits a minute. On expiry,
            // cancellation surfaces as an exception that the catch below turns into an error
            // response.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(Math.Max(1, timeoutMinutes)));
            using var resp = Http.Send(req, cts.Token);
            var text = new StreamReader(resp.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd();
            if (!resp.IsSuccessStatusCode)
                return new LLMResponse { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {(text.Length > 400 ? text[..400] : text)}" };
            using var doc = JsonDocument.Parse(text);
            var choices = doc.RootElement.GetPropertyOrDefault("choices");
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                return new LLMResponse { Ok = false, Error = "no choices" };
            // Only the first choice is read. A missing message or content gives an empty string,
            // which still passes through Overseer.StripThink.
            var content = choices[0].GetPropertyOrDefault("message").GetPropertyOrDefault("content").GetStringOrDefault("") ?? "";
            return new LLMResponse
            {
                Ok = true,
                Text = Overseer.StripThink(content),
                FinishReason = choices[0].GetPropertyOrDefault("finish_reason").GetStringOrDefault("") ?? ""
            };
        }
        catch (Exception ex) { return new LLMResponse { Ok = false, Error = ex.Message }; }
    }
}
