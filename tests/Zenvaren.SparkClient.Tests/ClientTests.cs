/*
 * Covers what the five services of one SparkClient share: attribution headers with a per-service
 * operation name, ports and models taken from options, and validation of the Silbo settings when
 * the client is built. LlamarATodos calls the services in a fixed order that matches Operaciones,
 * so the nth recorded request pairs with the nth operation. One test uses a loopback HttpListener
 * with the public constructor instead of AddSparkClient and the recording handler.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zenvaren.SparkClient.Chat.Models;

namespace Zenvaren.SparkClient.Tests;

public class ClientTests
{
    /// <summary>Una respuesta que vale para los cinco servicios.</summary>
    private const string ParaTodos = """{"choices":[{"message":{"content":"x"}}],"data":[{"index":0,"embedding":[1]}],"results":[],"entities":[]}""";

    /// <summary>
    /// The order must match the calls in LlamarATodos, because both tests compare against it by
    /// position.
    /// </summary>
    private static readonly string[] Operaciones = ["chat", "chatbot", "embed", "rerank", "ner"];

    private static async Task LlamarATodos(SparkClient cliente)
    {
        SparkChatMessage[] mensajes = [new() { Role = "user", Content = "hola" }];
        await cliente.Chat.ChatAsync(mensajes);
        await cliente.Chatbot.ChatAsync(mensajes);
        await cliente.Embedding.EmbedAsync("hola");
        await cliente.Reranker.RerankAsync("hola", ["hola"]);
        await cliente.Ner.AnalyzeAsync("hola");
    }

    /// <summary>
    /// First row: " Mi App/1 " is expected as "mi_app_1" and "Pre Prod/2" as "pre_prod". Second
    /// row: without ClientId no attribution header is sent at all, not even X-Client-Env, although
    /// ClientEnv is set.
    /// </summary>
    [Theory]
    [InlineData(" Mi App/1 ", "Pre Prod/2", "mi_app_1", "pre_prod")]
    [InlineData(null, "prod", null, null)]
    public async Task Atribucion_SeSellaSaneadaPorServicio_SoloConClientId(string? clientId, string clientEnv, string? id, string? env)
    {
        var grabador = new Grabador((_, _) => Grabador.Json(ParaTodos));
        var cliente = grabador.Cliente(o => { o.ClientId = clientId; o.ClientEnv = clientEnv; });

        await LlamarATodos(cliente);

        Assert.Equal(Operaciones.Length, grabador.Peticiones.Count);
        // Zip pairs each recorded request with the operation name it must carry in X-Client-Op.
        foreach (var ((peticion, _), operacion) in grabador.Peticiones.Zip(Operaciones))
        {
            Assert.Equal(id, peticion.Headers.TryGetValues("X-Client-Id", out var v) ? v.Single() : null);
            Assert.Equal(id is null ? null : operacion, peticion.Headers.TryGetValues("X-Client-Op", out v) ? v.Single() : null);
            Assert.Equal(env, peticion.Headers.TryGetValues("X-Client-Env", out v) ? v.Single() : null);
        }
    }

    [Fact]
    public async Task Constructor_CadaServicioLlevaSuAtribucion_YElChatbotSuModelo()
    {
        // Binding port 0 makes the OS pick a free port, which is read and released so HttpListener
        // can bind to it.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        using var escucha = new HttpListener();
        escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        escucha.Start();
        var recibidas = new List<(string? Operacion, string Cuerpo)>();
        // Serves exactly one request per entry in Operaciones, keeping the X-Client-Op header and
        // the body of each before answering with ParaTodos.
        var servidor = Task.Run(async () =>
        {
            foreach (var _ in Operaciones)
            {
                var contexto = await escucha.GetContextAsync();
                recibidas.Add((contexto.Request.Headers["X-Client-Op"], await new StreamReader(contexto.Request.InputStream).ReadToEndAsync()));
                contexto.Response.ContentType = "application/json";
                await contexto.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ParaTodos));
                contexto.Response.Close();
            }
        });

        var cliente = new SparkClient("http://127.0.0.1", o =>
        {
            // Every service points at the same port, so one listener sees all five requests in
            // call order.
            o.ChatPort = o.EmbeddingPort = o.RerankerPort = o.NerPort = o.ChatbotPort = puerto;
            o.ClientId = "app";
            o.ChatbotModel = "m-bot";
        });
        await LlamarATodos(cliente);
        await servidor;

        Assert.Equal(Operaciones, recibidas.Select(r => r.Operacion));
        // Entry 1 is the chatbot call, and its body must name ChatbotModel rather than the chat
        // model.
        Assert.Contains("\"m-bot\"", recibidas[1].Cuerpo);
    }

    /// <summary>
    /// Each row breaks one Silbo rule: a mode other than "silbo", a base URL with a path or with no
    /// scheme, a missing or blank key, or an embedding model other than SilboEmbeddingModel. Each
    /// must make the constructor throw.
    /// </summary>
    [Theory]
    [InlineData("embed", "otro", "http://silbo", "clave", SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("rerank", "otro", "http://silbo", "clave", SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("embed", "silbo", "http://silbo/ruta", "clave", SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("rerank", "silbo", "silbo", "clave", SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("embed", "silbo", "http://silbo", null, SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("rerank", "silbo", "http://silbo", " ", SparkClientOptions.SilboEmbeddingModel)]
    [InlineData("embed", "silbo", "http://silbo", "clave", "otro/modelo")]
    public void Constructor_ConfiguracionInvalida_FallaAlConstruir(string servicio, string modo, string url, string? clave, string modelo)
    {
        Assert.Throws<InvalidOperationException>(() => new SparkClient("http://spark", o =>
        {
            if (servicio == "embed")
                o.EmbeddingTransportMode = modo;
            else
                o.RerankerTransportMode = modo;
            o.SilboBaseUrl = url;
            o.SilboApiKey = clave;
            o.EmbeddingModel = modelo;
        }));
    }
}
