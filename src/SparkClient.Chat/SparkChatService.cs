/*
 * Sends a chat conversation to an OpenAI-style completions endpoint and returns only the text of
 * the first choice. ChatAsync copies the messages into a request with the configured model and
 * POSTs it as JSON to ChatBaseUrl plus the completions path. The response is read through small
 * private types that keep only the choices' message. Every failure except cancellation is logged
 * with the message count and then rethrown unchanged.
 */
using Zenvaren.SparkClient.Chat.Interfaces;
using Zenvaren.SparkClient.Chat.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvaren.SparkClient.Chat;

/// <summary>
/// Cliente del proxy de chat OpenAI-compatible: manda la conversación a
/// <c>/v1/chat/completions</c> y devuelve el texto de la primera respuesta.
/// </summary>
internal class SparkChatService : ISparkChatService
{
    private readonly HttpClient _httpClient;
    private readonly SparkClientOptions _options;
    private readonly ILogger<SparkChatService> _logger;

    /// <summary>
    /// This static instance is shared by all calls; the explicit JsonPropertyName attributes on the
    /// private types take precedence over the snake_case policy for those properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public SparkChatService(
        HttpClient httpClient,
        SparkClientOptions options,
        ILogger<SparkChatService> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task<string> ChatAsync(
        IEnumerable<SparkChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        // ToList materializes the sequence once, so the count that is logged and the list that is
        // sent are the same object.
        var body = new ChatRequest
        {
            Model    = _options.ChatModel,
            Messages = messages.ToList()
        };

        var url = $"{_options.ChatBaseUrl}/v1/chat/completions";

        _logger.LogDebug("[SparkChat] POST {Url} mensajes={Count} modelo={Model}",
            url, body.Messages.Count, body.Model);

        try
        {
            using var httpResponse = await _httpClient
                .PostAsJsonAsync(url, body, _jsonOpts, cancellationToken)
                .ConfigureAwait(false);

            // Any non-2xx status throws HttpRequestException here, which the catch below logs and
            // rethrows.
            httpResponse.EnsureSuccessStatusCode();

            var response = await httpResponse.Content
                .ReadFromJsonAsync<ChatResponse>(_jsonOpts, cancellationToken)
                .ConfigureAwait(false);

            // A null body, empty choices, or a null message or content all end in
            // InvalidOperationException instead of returning null.
            return response?.Choices?.FirstOrDefault()?.Message?.Content
                ?? throw new InvalidOperationException("La respuesta del chat está vacía.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The when filter keeps OperationCanceledException out of this handler, so cancelled
            // calls propagate without an error log; the bare throw keeps the original stack trace.
            _logger.LogError(ex, "[SparkChat] Error en ChatAsync (mensajes={Count})", body.Messages.Count);
            throw;
        }
    }

    private sealed class ChatRequest
    {
        [JsonPropertyName("model")]    public string                 Model    { get; set; } = string.Empty;
        [JsonPropertyName("messages")] public List<SparkChatMessage> Messages { get; set; } = [];
    }

    private sealed class ChatResponse
    {
        [JsonPropertyName("choices")] public List<ChatChoice>? Choices { get; set; }
    }

    private sealed class ChatChoice
    {
        [JsonPropertyName("message")] public SparkChatMessage? Message { get; set; }
    }
}
