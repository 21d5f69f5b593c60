/*
 * Tests the reranker over Spark and Silbo. On Spark, results are sorted by score, documents are
 * attached only on request, X-Batch-Id is sanitized and top_n is sent. On Silbo, its own
 * attribution headers replace X-Batch-Id, documents are never asked for, a top_n of 0 is left out,
 * and a call with no entity fails before sending.
 */
using System.Text.Json;
using Zenvaren.SparkClient.Reranker.Models;

namespace Zenvaren.SparkClient.Tests;

public class RerankerTests
{
    /// <summary>
    /// The scores are out of order on purpose, so sorting them descending gives indexes 2, 1, 0.
    /// </summary>
    private const string Resultados = """{"results":[{"index":0,"relevance_score":0.1},{"index":2,"relevance_score":0.9},{"index":1,"relevance_score":0.5}]}""";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Spark_OrdenaPorScore_DevuelveDocumentosSoloSiSePiden_YEnviaTopN(bool devolver)
    {
        var grabador = new Grabador((_, _) => Grabador.Json(Resultados));
        var cliente = grabador.Cliente(o => o.BaseHost = "http://spark");

        var resultados = await cliente.Reranker.RerankAsync("q", ["a", "b", "c"], 3,
            new SparkRerankOptions { ReturnDocuments = devolver, BatchId = "Lote 7" });

        Assert.Equal([2, 1, 0], resultados.Select(r => r.Index));
        // With ReturnDocuments each result's Document is the input at its Index (2→"c", 1→"b",
        // 0→"a"); without it every Document is null.
        Assert.Equal(devolver ? ["c", "b", "a"] : [null, null, null], resultados.Select(r => r.Document));
        var (peticion, cuerpo) = Assert.Single(grabador.Peticiones);
        Assert.Equal("http://spark:8002/v1/rerank", peticion.RequestUri!.ToString());
        Assert.Equal("lote_7", peticion.Headers.GetValues("X-Batch-Id").Single());
        var json = JsonDocument.Parse(cuerpo).RootElement;
        Assert.Equal(3, json.GetProperty("top_n").GetInt32());
        Assert.Equal(devolver, json.GetProperty("return_documents").GetBoolean());
    }

    [Fact]
    public async Task Silbo_SellaSusCabeceras_SinDocumentos_YOmiteTopNCero()
    {
        var grabador = new Grabador((_, _) => Grabador.Json(Resultados));
        var cliente = grabador.Cliente(o =>
        {
            o.RerankerTransportMode = "silbo";
            o.SilboBaseUrl = "http://silbo/";
            o.SilboApiKey = "clave";
            o.SilboRerankerOperation = "rerank-docs";
        });

        // A top_n of 0 and ReturnDocuments true are both passed, yet the request must leave out
        // top_n and send return_documents false.
        await cliente.Reranker.RerankAsync("q", ["a", "b", "c"], 0,
            new SparkRerankOptions { ReturnDocuments = true, SilboEntityId = Grabador.Entidad, BatchId = Grabador.Lote });

        var (peticion, cuerpo) = Assert.Single(grabador.Peticiones);
        // The trailing slash on SilboBaseUrl must not be doubled in the request URL.
        Assert.Equal("http://silbo/v1/rerank", peticion.RequestUri!.ToString());
        Assert.Equal("Bearer clave", peticion.Headers.Authorization!.ToString());
        Assert.Equal("rerank-docs", peticion.Headers.GetValues("X-Silbo-Operation").Single());
        // No service class is given in the options, and the request still carries interactive.
        Assert.Equal("interactive", peticion.Headers.GetValues("X-Silbo-Service-Class").Single());
        Assert.Equal(Grabador.Entidad, peticion.Headers.GetValues("X-Silbo-Entity-Id").Single());
        Assert.Equal(Grabador.Lote, peticion.Headers.GetValues("X-Silbo-Batch-Id").Single());
        // On Silbo the batch id goes only in X-Silbo-Batch-Id.
        Assert.False(peticion.Headers.Contains("X-Batch-Id"));
        var json = JsonDocument.Parse(cuerpo).RootElement;
        Assert.False(json.TryGetProperty("top_n", out _));
        Assert.False(json.GetProperty("return_documents").GetBoolean());
    }

    [Fact]
    public async Task Silbo_SinEntidad_FallaAntesDeEnviar()
    {
        var grabador = new Grabador((_, _) => Grabador.Json(Resultados));
        var cliente = grabador.Cliente(o => { o.RerankerTransportMode = "silbo"; o.SilboBaseUrl = "http://silbo"; o.SilboApiKey = "clave"; });

        // No SilboEntityId is set, which must fail with nothing recorded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.Reranker.RerankAsync("q", ["a"]));

        Assert.Empty(grabador.Peticiones);
    }
}
