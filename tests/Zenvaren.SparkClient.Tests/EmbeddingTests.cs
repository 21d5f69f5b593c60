/*
 * Tests the embedding service over both transports. Spark calls go to port 8001, and the vectors
 * come back reordered by index. Silbo calls need a bearer key and attribution headers, are split
 * into requests by text count and code points, and get a bounded retry on 429. Vectores and
 * Demasiadas build the handler's replies, and the Esperar hook replaces the real retry delay.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Zenvaren.SparkClient.Embedding;
using Zenvaren.SparkClient.Embedding.Models;

namespace Zenvaren.SparkClient.Tests;

public class EmbeddingTests
{
    /// <summary>
    /// The least configuration that lets a Silbo embedding client pass the constructor's checks.
    /// </summary>
    private static void Silbo(SparkClientOptions o)
    {
        o.EmbeddingTransportMode = "silbo";
        o.SilboBaseUrl = "http://silbo";
        o.SilboApiKey = "clave";
    }

    /// <summary>
    /// Per-call Silbo attribution, with the entity and batch set to the valid UUIDs from Grabador;
    /// the service class defaults to background.
    /// </summary>
    private static SparkEmbeddingOptions Atribucion(string clase = "background") =>
        new() { SilboEntityId = Grabador.Entidad, SilboServiceClass = clase, SilboOperation = "indexar", BatchId = Grabador.Lote };

    /// <summary>Un vector por texto recibido, con su índice.</summary>
    private static HttpResponseMessage Vectores(string cuerpo)
    {
        // Counts the texts in each request so every chunk gets exactly that many vectors, where
        // index i carries the value i.
        var textos = JsonDocument.Parse(cuerpo).RootElement.GetProperty("input").GetArrayLength();
        return Grabador.Json(JsonSerializer.Serialize(new { data = Enumerable.Range(0, textos).Select(i => new { index = i, embedding = new[] { (float)i } }) }));
    }

    /// <summary>Un 429 con el cuerpo dado y, si lo hay, su Retry-After en segundos.</summary>
    private static HttpResponseMessage Demasiadas(string error, int? retryAfter)
    {
        var respuesta = Grabador.Json(error, HttpStatusCode.TooManyRequests);
        if (retryAfter is not null)
            respuesta.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(retryAfter.Value));
        return respuesta;
    }

    [Fact]
    public async Task Spark_DevuelveElLoteEnOrdenDeEntrada_YSaneaElLote()
    {
        // The reply lists index 1 before index 0, and the service is expected to reorder them by
        // index, giving [1] then [2].
        var grabador = new Grabador((_, _) => Grabador.Json("""{"data":[{"index":1,"embedding":[2]},{"index":0,"embedding":[1]}]}"""));
        var cliente = grabador.Cliente(o => o.BaseHost = "http://spark");

        var vectores = await cliente.Embedding.EmbedBatchAsync(["uno", "dos"], new SparkEmbeddingOptions { BatchId = "Lote 7/A" });

        Assert.Equal([1f, 2f], vectores.Select(v => v[0]));
        var (peticion, _) = Assert.Single(grabador.Peticiones);
        Assert.Equal("http://spark:8001/v1/embeddings", peticion.RequestUri!.ToString());
        // "Lote 7/A" is expected as "lote_7_a": lowercased, with the space and the slash turned
        // into underscores.
        Assert.Equal("lote_7_a", peticion.Headers.GetValues("X-Batch-Id").Single());
    }

    [Fact]
    public async Task MenosVectoresQueTextos_Falla()
    {
        // One vector for two texts must be an error rather than a short list.
        var cliente = new Grabador((_, _) => Grabador.Json("""{"data":[{"index":0,"embedding":[1]}]}""")).Cliente();

        await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.Embedding.EmbedBatchAsync(["uno", "dos"]));
    }

    /// <summary>
    /// Row 1: 1025 one-emoji texts in background go as 1024 + 1, which caps one request at 1024
    /// texts. Row 2: three interactive texts of 6000 code points each go as 2 + 1, so a request may
    /// carry 12000 code points but not 18000.
    /// </summary>
    [Theory]
    [InlineData("background", 1025, 1, new[] { 1024, 1 })]
    [InlineData("interactive", 3, 6000, new[] { 2, 1 })]
    public async Task Silbo_SellaCadaPeticion_YTroceaPorTextosYPuntosDeCodigo(string clase, int textos, int emojis, int[] trozos)
    {
        var grabador = new Grabador((_, cuerpo) => Vectores(cuerpo));
        var cliente = grabador.Cliente(Silbo);
        // Each emoji is a surrogate pair, so string.Length is twice the code-point count, and the
        // split has to count code points.
        var texto = string.Concat(Enumerable.Repeat("😀", emojis));

        var vectores = await cliente.Embedding.EmbedBatchAsync(Enumerable.Repeat(texto, textos), Atribucion(clase));

        Assert.Equal(textos, vectores.Count);
        Assert.Equal(trozos, grabador.Peticiones.Select(p => JsonDocument.Parse(p.Cuerpo).RootElement.GetProperty("input").GetArrayLength()));
        foreach (var (peticion, _) in grabador.Peticiones)
        {
            Assert.Equal("http://silbo/v1/embeddings", peticion.RequestUri!.ToString());
            Assert.Equal("Bearer clave", peticion.Headers.Authorization!.ToString());
            Assert.Equal("indexar", peticion.Headers.GetValues("X-Silbo-Operation").Single());
            Assert.Equal(clase, peticion.Headers.GetValues("X-Silbo-Service-Class").Single());
            Assert.Equal(Grabador.Entidad, peticion.Headers.GetValues("X-Silbo-Entity-Id").Single());
            Assert.Equal(Grabador.Lote, peticion.Headers.GetValues("X-Silbo-Batch-Id").Single());
        }
    }

    [Fact]
    public async Task Silbo_Background429ConRetryAfter_ReintentaDosVecesEsperandoLoMayor()
    {
        // Retry-After values are served in turn: 20, then 1, then 1.
        var retryAfter = new Queue<int>([20, 1, 1]);
        var grabador = new Grabador((_, _) => Demasiadas("""{"code":"rate_limited"}""", retryAfter.Dequeue()));
        var cliente = grabador.Cliente(Silbo);
        var esperas = new List<TimeSpan>();
        ((SparkEmbeddingService)cliente.Embedding).Esperar = (espera, _) => { esperas.Add(espera); return Task.CompletedTask; };

        await Assert.ThrowsAsync<HttpRequestException>(() => cliente.Embedding.EmbedAsync("hola", Atribucion()));

        Assert.Equal(3, grabador.Peticiones.Count);
        // Three requests mean the first call plus two retries, and the third 429 surfaces as
        // HttpRequestException. The first wait is the header's 20 s. The second is 15 s although
        // the header said 1, so the larger of the two wins.
        Assert.Equal([TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(15)], esperas);
    }

    /// <summary>
    /// Row 1: background with no Retry-After is not retried. Row 2: interactive is not retried even
    /// with Retry-After. The expected text shows the code in parentheses, and in row 2 the code
    /// value is replaced by "(respuesta sin código)".
    /// </summary>
    [Theory]
    [InlineData("background", null, """{"code":"quota_exceeded","message":"Ana García"}""", "(quota_exceeded)")]
    [InlineData("interactive", 1, """{"code":"Ana García"}""", "(respuesta sin código)")]
    public async Task Silbo_429SinReintento_FallaAlMomentoConSoloElCodigo(string clase, int? retryAfter, string error, string codigo)
    {
        var grabador = new Grabador((_, _) => Demasiadas(error, retryAfter));
        var cliente = grabador.Cliente(Silbo);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => cliente.Embedding.EmbedAsync("hola", Atribucion(clase)));

        Assert.Single(grabador.Peticiones);
        Assert.Contains(codigo, ex.Message);
        // Neither the message field nor a rejected code value may reach the exception text.
        Assert.DoesNotContain("Ana", ex.Message);
    }

    /// <summary>
    /// Empty text, or text one code point over MaxInteractiveCodePoints, raises ArgumentException.
    /// A non-UUID entity, an unknown service class, a blank operation or a non-Silbo model raises
    /// InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData(0, Grabador.Entidad, "interactive", "indexar", null, typeof(ArgumentException))]
    [InlineData(SparkEmbeddingLimits.MaxInteractiveCodePoints + 1, Grabador.Entidad, "interactive", "indexar", null, typeof(ArgumentException))]
    [InlineData(4, "no-uuid", "interactive", "indexar", null, typeof(InvalidOperationException))]
    [InlineData(4, Grabador.Entidad, "urgente", "indexar", null, typeof(InvalidOperationException))]
    [InlineData(4, Grabador.Entidad, "interactive", " ", null, typeof(InvalidOperationException))]
    [InlineData(4, Grabador.Entidad, "interactive", "indexar", "otro/modelo", typeof(InvalidOperationException))]
    public async Task Silbo_RechazaAntesDeEnviar(int largo, string entidad, string clase, string operacion, string? modelo, Type error)
    {
        var grabador = new Grabador((_, cuerpo) => Vectores(cuerpo));
        var cliente = grabador.Cliente(Silbo);
        var opciones = new SparkEmbeddingOptions { SilboEntityId = entidad, SilboServiceClass = clase, SilboOperation = operacion, Model = modelo };

        await Assert.ThrowsAsync(error, () => cliente.Embedding.EmbedAsync(new string('a', largo), opciones));

        // No recorded request shows that validation runs before anything is sent.
        Assert.Empty(grabador.Peticiones);
    }
}
