using Zenvaren.SparkClient.Embedding.Interfaces;
using Zenvaren.SparkClient.Embedding.Models;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvaren.SparkClient.Embedding;

/// <summary>
/// Cliente de embeddings. En modo normal habla con el endpoint OpenAI-compatible de Spark;
/// con <see cref="SparkClientOptions.EmbeddingPorSilbo"/> habla con el proveedor Silbo,
/// que exige atribución por cabecera. El cuerpo JSON es el mismo en ambos casos.
/// </summary>
internal class SparkEmbeddingService : ISparkEmbeddingService
{
    private readonly HttpClient _httpClient;
    private readonly SparkClientOptions _options;
    private readonly ILogger<SparkEmbeddingService> _logger;

    /// <summary>
    /// Explicit JsonPropertyName attributes override the naming policy. Null members are omitted
    /// from the request body.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Reintentos del lote entero cuando Silbo responde 429 en los embeddings.</summary>
    internal const int MaxReintentosLote = 2;

    /// <summary>Pausa mínima de cada reintento; se espera la mayor entre ésta y el Retry-After.</summary>
    internal static readonly TimeSpan[] BackoffLote = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    /// <summary>Espera entre reintentos del lote entero; se sustituye en tests.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Esperar { get; set; } = Task.Delay;

    public SparkEmbeddingService(
        HttpClient httpClient,
        SparkClientOptions options,
        ILogger<SparkEmbeddingService> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task<float[]> EmbedAsync(string text,
                                          SparkEmbeddingOptions? options = null,
                                          CancellationToken cancellationToken = default)
    {
        // A single non-empty text always yields exactly one vector, because LeerVectoresAsync
        // enforces one per text.
        var vectors = await EmbedBatchAsync([text], options, cancellationToken).ConfigureAwait(false);
        return vectors[0];
    }

    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(
            IEnumerable<string> texts,
            SparkEmbeddingOptions? options = null,
            CancellationToken cancellationToken = default)
    {
        // The input is materialised once so it is enumerated a single time. An empty input returns
        // without sending a request and without validating Silbo attribution.
        var textList = texts.ToList();
        if (textList.Count == 0)
            return [];

        return _options.EmbeddingPorSilbo
            ? await EmbedBatchSilboAsync(textList, options, cancellationToken).ConfigureAwait(false)
            : await EmbedBatchSparkAsync(textList, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Camino Spark: el lote entero en una petición por el endpoint OpenAI-compatible del
    /// servicio de embeddings, con la cabecera de lote de siempre y la respuesta en un solo
    /// paso, sin reintentos ni trocear.
    /// </summary>
    private async Task<IReadOnlyList<float[]>> EmbedBatchSparkAsync(
            List<string> textList,
            SparkEmbeddingOptions? options,
            CancellationToken cancellationToken)
    {
        var model   = options?.Model ?? _options.EmbeddingModel;
        var url     = _options.EmbeddingBaseUrl + "/v1/embeddings";

        _logger.LogDebug("[SparkEmbed] POST {Url} batch={Count} modelo={Model}", url,
                         textList.Count, model);

        var request = new EmbeddingRequest { Input = textList, Model = model };

        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Content = JsonContent.Create(request, options: _jsonOpts);
            // Unlike the Silbo path, any non-blank batch id is sent here, after passing through
            // Sanear with 36.
            if (!string.IsNullOrWhiteSpace(options?.BatchId))
                httpRequest.Headers.TryAddWithoutValidation(
                    "X-Batch-Id",
                    SparkServiceCollectionExtensions.Sanear(options.BatchId, 36));

            using var httpResponse = await _httpClient
                .SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

            httpResponse.EnsureSuccessStatusCode();

            return await LeerVectoresAsync(httpResponse, textList.Count, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation bypasses this log and propagates as is. Every other failure is logged
            // with the batch size and rethrown unchanged.
            _logger.LogError(ex, "[SparkEmbed] Error en EmbedBatchAsync (batch={Count})", textList.Count);
            throw;
        }
    }

    /// <summary>
    /// Camino Silbo: trocea por puntos de código antes de enviar (como mucho 1024 textos por
    /// petición y 4194304 puntos en background o 16384 en interactivo) e imprime, por cada
    /// petición, las cabeceras de atribución. En background reintenta hasta dos veces si
    /// responde 429 con Retry-After; el carril interactivo no se reintenta.
    /// </summary>
    private async Task<IReadOnlyList<float[]>> EmbedBatchSilboAsync(
            List<string> textList,
            SparkEmbeddingOptions? options,
            CancellationToken cancellationToken)
    {
        var atribucion = ValidarAtribucionSilbo(options);
        // Validation allows only the two classes, so anything that is not interactive gets the
        // background ceiling.
        var limitePuntos = atribucion.Clase == SparkEmbeddingLimits.InteractiveServiceClass
            ? SparkEmbeddingLimits.MaxInteractiveCodePoints
            : SparkEmbeddingLimits.MaxBackgroundCodePoints;

        var puntos = new int[textList.Count];
        for (var i = 0; i < textList.Count; i++)
        {
            var texto = textList[i];
            if (string.IsNullOrEmpty(texto))
                throw new ArgumentException(
                    $"El texto en la posición {i} está vacío; Silbo no admite textos vacíos.", nameof(textList));

            puntos[i] = SparkEmbeddingLimits.CountCodePoints(texto);
            // A text over the ceiling is rejected before any request is sent, because it could
            // never fit in a chunk on its own.
            if (puntos[i] > limitePuntos)
                throw new ArgumentException(
                    $"El texto en la posición {i} supera por sí solo el techo del carril {atribucion.Clase} " +
                    $"({limitePuntos} puntos de código).", nameof(textList));
        }

        // The trailing slash is trimmed so the path does not end up doubled.
        var url = _options.SilboBaseUrl.TrimEnd('/') + "/v1/embeddings";
        var resultado = new List<float[]>(textList.Count);

        var inicio = 0;
        while (inicio < textList.Count)
        {
            var fin = inicio;
            long puntosTrozo = 0;
            // Greedy packing: texts join the current chunk until adding the next would pass the
            // point ceiling or the request would hold MaxTextsPerRequest texts. With a 16384
            // ceiling, texts of 10000, 6000 and 9000 points go as [10000, 6000] (16000) and then
            // [9000]. Each text was already checked against the ceiling, so every chunk takes at
            // least one text and the outer loop always advances.
            while (fin < textList.Count
                && fin - inicio < SparkEmbeddingLimits.MaxTextsPerRequest
                && puntosTrozo + puntos[fin] <= limitePuntos)
            {
                puntosTrozo += puntos[fin];
                fin++;
            }

            var trozo = textList.GetRange(inicio, fin - inicio);

            _logger.LogDebug(
                "[SparkEmbed] POST {Url} (silbo) textos={Count} puntos={Puntos} clase={Clase} operacion={Operacion}",
                url, trozo.Count, puntosTrozo, atribucion.Clase, atribucion.Operacion);

            // Chunks are sent one after another and appended in order. Because each chunk's
            // vectors come back in input order, the result stays aligned with textList. If any
            // chunk fails, the whole call throws and earlier vectors are discarded.
            resultado.AddRange(await EnviarTrozoSilboAsync(url, trozo, atribucion, cancellationToken)
                .ConfigureAwait(false));

            inicio = fin;
        }

        return resultado;
    }

    /// <summary>
    /// Manda un trozo a Silbo añadiendo las cabeceras de atribución de la petición. En
    /// <c>background</c> reintenta el trozo hasta dos veces tras un 429, y solo con
    /// Retry-After: sin él no hay reintento y la petición fracasa.
    ///
    /// El cuerpo se arma una sola vez y se reutiliza en cada intento.
    /// </summary>
    private async Task<IReadOnlyList<float[]>> EnviarTrozoSilboAsync(
            string url,
            List<string> trozo,
            AtribucionSilbo atribucion,
            CancellationToken ct)
    {
        var request = new EmbeddingRequest { Input = trozo, Model = SparkClientOptions.SilboEmbeddingModel };
        var cuerpo = JsonSerializer.SerializeToUtf8Bytes(request, _jsonOpts);
        // Interactive requests are never retried. The 429 surfaces at once as an
        // HttpRequestException carrying the status code.
        var reintentar = atribucion.Clase == SparkEmbeddingLimits.BackgroundServiceClass;
        var intento = 0;

        while (true)
        {
            // El mensaje no se puede reenviar: cada intento es una petición nueva, y por eso
            // el cuerpo va como bytes.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Content = new ByteArrayContent(cuerpo);
            httpRequest.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            // Headers are set on every attempt, because each attempt builds a new message.
            SellarSilbo(httpRequest, atribucion);

            using var httpResponse = await _httpClient.SendAsync(httpRequest, ct)
                .ConfigureAwait(false);

            if (httpResponse.IsSuccessStatusCode)
                return await LeerVectoresAsync(httpResponse, trozo.Count, ct).ConfigureAwait(false);

            // Solo el código: el mensaje de Silbo puede llevar PII.
            var codigo = await LeerCodigoErrorSilboAsync(httpResponse, ct).ConfigureAwait(false);

            // Solo el carril background reintenta, y solo si el 429 trae Retry-After.
            var retryAfter = httpResponse.Headers.RetryAfter?.Delta;
            // A Retry-After given as a date leaves Delta null, so it is treated like a missing
            // header and there is no retry. With MaxReintentosLote = 2, a chunk is sent at most
            // three times.
            if (reintentar && httpResponse.StatusCode == HttpStatusCode.TooManyRequests
                && retryAfter.HasValue && intento < MaxReintentosLote)
            {
                var pausa = BackoffLote[intento];
                // The wait is the larger of the backoff step and Retry-After. On the first retry,
                // a Retry-After of 8s waits 8s and one of 2s waits 5s. BackoffLote must hold at
                // least MaxReintentosLote entries, because intento indexes it.
                var espera = retryAfter.Value > pausa ? retryAfter.Value : pausa;
                _logger.LogWarning(
                    "[SparkEmbed] Silbo respondió {Status} ({Codigo}); reintento {Intento}/{Max} en {Pausa}s",
                    (int)httpResponse.StatusCode, codigo, intento + 1, MaxReintentosLote, espera.TotalSeconds);
                // The token is passed on, so cancelling during the pause aborts the retry loop.
                await Esperar(espera, ct).ConfigureAwait(false);
                intento++;
                continue;
            }

            _logger.LogError("[SparkEmbed] Silbo rechazó los embeddings: HTTP {Status} ({Codigo}), textos={Count}",
                             (int)httpResponse.StatusCode, codigo, trozo.Count);
            throw new HttpRequestException(
                $"Silbo rechazó los embeddings: HTTP {(int)httpResponse.StatusCode} ({codigo}).",
                null, httpResponse.StatusCode);
        }
    }

    /// <summary>
    /// El código de error de Silbo sin su mensaje, que puede llevar PII.
    /// </summary>
    private static async Task<string> LeerCodigoErrorSilboAsync(HttpResponseMessage respuesta, CancellationToken ct)
    {
        var bytes = await respuesta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var contenido = Encoding.UTF8.GetString(bytes);

        // Un error puede llegar con el cuerpo vacío.
        if (string.IsNullOrWhiteSpace(contenido))
            return "(respuesta sin código)";

        string? codigo = null;
        try
        {
            using var doc = JsonDocument.Parse(contenido);
            if (doc.RootElement.TryGetProperty("code", out var prop))
                codigo = prop.GetString();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un cuerpo no-JSON se rechaza con su codigo generico de abajo.
        }

        // Only short codes made of lowercase letters and underscores are logged. Anything else,
        // including a non-string "code" whose GetString throws and is caught above, becomes the
        // generic text.
        return codigo is not null
            && codigo.Length <= 64
            && codigo.All(c => c is >= 'a' and <= 'z' or '_')
                ? codigo
                : "(respuesta sin código)";
    }

    private AtribucionSilbo ValidarAtribucionSilbo(SparkEmbeddingOptions? options)
    {
        if (!Guid.TryParse(options?.SilboEntityId, out _))
            throw new InvalidOperationException(
                "Los embeddings por Silbo exigen la entidad de la petición (UUID).");

        // The null-forgiving operator holds because Guid.TryParse fails on a null options, which
        // throws above.
        var clase = options!.SilboServiceClass;
        if (clase != SparkEmbeddingLimits.InteractiveServiceClass
            && clase != SparkEmbeddingLimits.BackgroundServiceClass)
            throw new InvalidOperationException(
                $"Los embeddings por Silbo exigen la clase '{SparkEmbeddingLimits.InteractiveServiceClass}' o '{SparkEmbeddingLimits.BackgroundServiceClass}'.");

        if (string.IsNullOrWhiteSpace(options.SilboOperation))
            throw new InvalidOperationException(
                "Los embeddings por Silbo exigen la operación del catálogo.");

        // Silbo solo sirve un modelo: cualquier otro se rechaza antes de enviar.
        if (!string.Equals(options.Model ?? _options.EmbeddingModel, SparkClientOptions.SilboEmbeddingModel, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Silbo solo sirve el modelo 'BAAI/bge-m3'.");

        // The batch id is forwarded only in exact "D" form. Any other non-blank value is dropped
        // silently rather than rejected.
        var lote = Guid.TryParseExact(options.BatchId, "D", out var loteId)
            ? loteId.ToString("D")
            : null;

        // The entity id is normalised to lowercase hyphenated "D" form, whatever form it was given
        // in.
        return new AtribucionSilbo(Guid.Parse(options.SilboEntityId!).ToString("D"),
                                   clase, options.SilboOperation.Trim(), lote);
    }

    private void SellarSilbo(HttpRequestMessage httpRequest, AtribucionSilbo atribucion)
    {
        // Only the Silbo path sets authorisation here. Spark requests rely on whatever the
        // injected HttpClient already carries.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.SilboApiKey);
        httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Operation", atribucion.Operacion);
        httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Service-Class", atribucion.Clase);
        httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Entity-Id", atribucion.EntidadId);
        if (atribucion.Lote is not null)
            httpRequest.Headers.TryAddWithoutValidation("X-Silbo-Batch-Id", atribucion.Lote);
    }

    /// <returns>Los vectores ordenados por su índice en la respuesta, uno por texto, en
    /// el mismo orden de la entrada; ni textos de más ni vectores de menos colados.</returns>
    private static async Task<IReadOnlyList<float[]>> LeerVectoresAsync(
            HttpResponseMessage httpResponse,
            int esperados,
            CancellationToken ct)
    {
        var response = await httpResponse.Content
            .ReadFromJsonAsync<EmbeddingResponse>(_jsonOpts, ct).ConfigureAwait(false);

        // A null or empty data list is a failure even when the status is a success.
        if (response?.Data is null || response.Data.Count == 0)
            throw new InvalidOperationException("La respuesta del servicio de embeddings está vacía.");

        // The service may return entries out of order, so they are matched by index, not by
        // position.
        var ordenados = response.Data.OrderBy(d => d.Index).ToList();
        // After sorting, the indices must be exactly 0..esperados-1. For three texts, [1, 0, 2]
        // passes, but [0, 0, 2] or [0, 1] is rejected. Duplicates, gaps and extra vectors all fail
        // here, so the caller never gets a misaligned vector.
        if (ordenados.Count != esperados || ordenados.Where((d, i) => d.Index != i).Any())
            throw new InvalidOperationException(
                $"La respuesta del servicio de embeddings no trae un vector por texto " +
                $"({ordenados.Count} de {esperados}).");

        return ordenados.Select(d => d.Embedding).ToList();
    }

    private sealed record AtribucionSilbo(string EntidadId, string Clase, string Operacion, string? Lote);

    // --- Records internos de serialización ---

    private sealed class EmbeddingRequest
    {
        [JsonPropertyName("input")]
        public List<string> Input { get; set; } = [];

        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;
    }

    private sealed class EmbeddingResponse
    {
        [JsonPropertyName("data")]
        public List<EmbeddingData>? Data { get; set; }
    }

    private sealed class EmbeddingData
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }

        [JsonPropertyName("embedding")]
        public float[] Embedding { get; set; } = [];
    }
}
