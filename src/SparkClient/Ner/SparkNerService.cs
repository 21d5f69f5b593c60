/*
 * Sends text to a named-entity recognition endpoint and turns the JSON reply into a filtered,
 * ordered list of entities. AnalyzeAsync works out the page, posts a NerRequest, reads the reply
 * into NerResponse and NerEntityDto, then maps each item to SparkNerEntity. It applies the
 * optional score and label filters last. The shared static serializer options serve both the
 * request and the reply.
 */
using Zenvaren.SparkClient.Ner.Interfaces;
using Zenvaren.SparkClient.Ner.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvaren.SparkClient.Ner;

internal class SparkNerService : ISparkNerService
{
    private readonly HttpClient _httpClient;
    private readonly SparkClientOptions _options;
    private readonly ILogger<SparkNerService> _logger;

    /// <summary>
    /// Shared by every call. The explicit JsonPropertyName attributes on the DTOs take precedence
    /// over the snake_case policy.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public SparkNerService(
        HttpClient httpClient,
        SparkClientOptions options,
        ILogger<SparkNerService> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation passes to the caller without being logged. Any other failure, including a
    /// non-success HTTP status, is logged with the page and then rethrown.
    /// </summary>
    public async Task<IReadOnlyList<SparkNerEntity>> AnalyzeAsync(
        string text,
        int page = 0,
        SparkNerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Parámetros: la página de las opciones prevalece sobre el argumento
        var effectivePage     = options?.Page ?? page;

        var url = $"{_options.NerBaseUrl}/ner";

        _logger.LogDebug("[SparkNer] POST {Url} textLen={Len} page={Page}",
            url, text.Length, effectivePage);

        // The page sent is the effective page. The page written on each returned entity comes from
        // the reply, not from this request.
        var body = new NerRequest
        {
            Text            = text,
            Page            = effectivePage
        };

        try
        {
            using var httpResponse = await _httpClient
                .PostAsJsonAsync(url, body, _jsonOpts, cancellationToken)
                .ConfigureAwait(false);

            httpResponse.EnsureSuccessStatusCode();

            var apiResponse = await httpResponse.Content
                .ReadFromJsonAsync<NerResponse>(_jsonOpts, cancellationToken)
                .ConfigureAwait(false);

            // Missing entities, or an empty reply body, give an empty list instead of an error.
            if (apiResponse?.Entities is null)
                return Array.Empty<SparkNerEntity>();

            IEnumerable<SparkNerEntity> entities = apiResponse.Entities
                .Select(e => new SparkNerEntity
                {
                    Text  = e.Text,
                    Label = e.Label,
                    Start = e.Start,
                    End   = e.End,
                    Score = e.Score,
                    Page  = apiResponse.Page
                });

            // The lifted comparison is false when options or MinScore is null, so the filter
            // applies only to a positive threshold. For example, MinScore 0.5 keeps a score of 0.5
            // and drops 0.49.
            if (options?.MinScore > 0)
                entities = entities.Where(e => e.Score >= options.MinScore);

            // Labels are matched ignoring case, so a filter of "per" keeps entities labelled
            // "PER".
            if (options?.Labels?.Count > 0)
                entities = entities.Where(e => options.Labels.Contains(e.Label, StringComparer.OrdinalIgnoreCase));

            // OrderBy is stable, so entities with the same Start keep the order the server gave
            // them.
            return entities.OrderBy(e => e.Start).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "[SparkNer] Error en AnalyzeAsync (page={Page})", effectivePage);
            throw;
        }
    }

    private sealed class NerRequest
    {
        [JsonPropertyName("text")]             public string Text             { get; set; } = string.Empty;
        [JsonPropertyName("page")]             public int    Page             { get; set; }
    }

    private sealed class NerResponse
    {
        [JsonPropertyName("entities")] public List<NerEntityDto>? Entities { get; set; }
        [JsonPropertyName("page")]     public int Page { get; set; }
    }

    private sealed class NerEntityDto
    {
        [JsonPropertyName("text")]  public string Text  { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
        [JsonPropertyName("start")] public int    Start { get; set; }
        [JsonPropertyName("end")]   public int    End   { get; set; }
        [JsonPropertyName("score")] public float  Score { get; set; }
    }
}
