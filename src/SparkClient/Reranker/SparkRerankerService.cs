/*
 * Sends a query and a list of documents to a rerank endpoint and returns the results sorted by
 * relevance. RerankAsync decides between a direct call and a call through Silbo using the
 * client-wide RerankerPorSilbo flag. For Silbo it normalizes top_n, requires an entity id, and
 * leaves document echoing out of the request body. SellarSilbo adds the Silbo authentication and
 * routing headers. The reply's indexes map back into the locally held document list.
 */
using Zenvaren.SparkClient.Reranker.Interfaces;
using Zenvaren.SparkClient.Reranker.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvaren.SparkClient.Reranker;

internal class SparkRerankerService : ISparkRerankerService
{
    private readonly HttpClient _httpClient;
    private readonly SparkClientOptions _options;
    private readonly ILogger<SparkRerankerService> _logger;

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public SparkRerankerService(
        HttpClient httpClient,
        SparkClientOptions options,
        ILogger<SparkRerankerService> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task<IReadOnlyList<SparkRerankResult>> RerankAsync(
        string                query,
        IEnumerable<string>   documents,
        int?                  topN             = null,
        SparkRerankOptions?   options          = null,
        CancellationToken     cancellationToken = default)
    {
        // The documents are enumerated once. An empty input returns at once and sends no request.
        var docList   = documents.ToList();
        if (docList.Count == 0) return Array.Empty<SparkRerankResult>();

        // Parámetros: argumentos explícitos > opciones > defaults
        var effectiveTopN          = topN           ?? options?.TopN;
        var returnDocuments        = options?.ReturnDocuments ?? false;
        // This comes from the client-wide options, so every call on this instance takes the same
        // route.
        var usaSilbo               = _options.RerankerPorSilbo;

        // Un top_n agotado se omite; si no, Core exige estrictamente > 0.
        if (usaSilbo && effectiveTopN is <= 0) effectiveTopN = null;

        // This check runs before the try block, so the exception is not logged. It also means
        // options is not null when SellarSilbo is called.
        if (usaSilbo && string.IsNullOrWhiteSpace(options?.SilboEntityId))
            throw new InvalidOperationException("El reranker por Silbo exige la entidad de la petición.");

        var url = $"{_options.RerankerRequestBaseUrl}/v1/rerank";

        _logger.LogDebug("[SparkReranker] POST {Url} docs={Count} top_n={TopN}",
            url, docList.Count, effectiveTopN);

        var body = new RerankRequest
        {
            Query           = query,
            Documents       = docList,
            TopN            = effectiveTopN,
            // El retorno de documentos no forma parte del contrato de Silbo.
            ReturnDocuments = !usaSilbo && returnDocuments
        };

        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body, options: _jsonOpts)
            };

            // Silbo requests use their own headers, including X-Silbo-Batch-Id. The plain
            // X-Batch-Id header goes only on direct requests and is passed through Sanear with 36.
            if (usaSilbo)
                SellarSilbo(httpRequest, options!);
            else if (!string.IsNullOrWhiteSpace(options?.BatchId))
                httpRequest.Headers.TryAddWithoutValidation("X-Batch-Id", SparkServiceCollectionExtensions.Sanear(options.BatchId, 36));

            using var httpResponse = await _httpClient
                .SendAsync(httpRequest, cancellationToken)
                .ConfigureAwait(false);

            // A non-success status throws here and is logged and rethrown by the catch block
            // below.
            httpResponse.EnsureSuccessStatusCode();

            var response = await httpResponse.Content
                .ReadFromJsonAsync<RerankResponse>(_jsonOpts, cancellationToken)
                .ConfigureAwait(false);

            // Unlike an empty input, a reply without results is treated as an error.
            if (response?.Results is null)
                throw new InvalidOperationException("La respuesta del reranker está vacía.");

            // The results are sorted here by descending score, whatever order the server used.
            // Document text is filled in locally from docList by index, even on Silbo calls where
            // it was not requested. An index outside the list gives null.
            return response.Results
                .OrderByDescending(r => r.RelevanceScore)
                .Select(r => new SparkRerankResult
                {
                    Index          = r.Index,
                    RelevanceScore = r.RelevanceScore,
                    Document       = returnDocuments ? docList.ElementAtOrDefault(r.Index) : null
                })
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the query length and a hash are logged, never the query text itself.
            _logger.LogError(ex,
                "[SparkReranker] Error en RerankAsync (queryLength={QueryLength}, queryHash={QueryHash}, docs={Count})",
                query.Length,
                Helpers.SafeLogHelper.HashText(query),
                docList.Count);
            throw;
        }
    }

    /// <summary>
    /// Adds a Bearer token, the operation and the entity id. The service class defaults to
    /// "interactive" when blank.
    /// </summary>
    private void SellarSilbo(HttpRequestMessage httpRequest, SparkRerankOptions options)
    {
        httpRequest.Headers.Authorization = new("Bearer", _options.SilboApiKey);
        httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Operation", _options.SilboRerankerOperation);
        httpRequest.Headers.TryAddWithoutValidation(
            "X-Silbo-Service-Class",
            string.IsNullOrWhiteSpace(options.SilboServiceClass) ? "interactive" : options.SilboServiceClass);
        httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Entity-Id", options.SilboEntityId);

        // A BatchId that does not parse as a GUID is silently left out. One that parses is
        // re-emitted in hyphenated "D" form.
        if (Guid.TryParse(options.BatchId, out var batchId))
            httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Batch-Id", batchId.ToString("D"));
    }

    private sealed class RerankRequest
    {
        [JsonPropertyName("query")]            public string       Query           { get; set; } = string.Empty;
        [JsonPropertyName("documents")]        public List<string> Documents       { get; set; } = [];
        /// <summary>
        /// Nullable so that an omitted top_n is not serialized at all.
        /// </summary>
        [JsonPropertyName("top_n")]            public int?         TopN            { get; set; }
        [JsonPropertyName("return_documents")] public bool         ReturnDocuments { get; set; }
    }

    private sealed class RerankResponse
    {
        [JsonPropertyName("results")] public List<RerankItem>? Results { get; set; }
    }

    private sealed class RerankItem
    {
        [JsonPropertyName("index")]           public int   Index          { get; set; }
        [JsonPropertyName("relevance_score")] public float RelevanceScore { get; set; }
    }
}
