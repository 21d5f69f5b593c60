using Zenvaren.SparkClient.Chat;
using Zenvaren.SparkClient.Chat.Interfaces;
using Zenvaren.SparkClient.Embedding;
using Zenvaren.SparkClient.Embedding.Interfaces;
using Zenvaren.SparkClient.Ner;
using Zenvaren.SparkClient.Ner.Interfaces;
using Zenvaren.SparkClient.Reranker;
using Zenvaren.SparkClient.Reranker.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zenvaren.SparkClient;

/// <summary>
/// Agrupador tipado del cliente: expone los servicios que enumera su contrato,
/// uno por propiedad. El proxy de chatbot es una de las propiedades.
/// </summary>
public sealed class SparkClient
{
    /// <summary>Servicio de chat.</summary>
    public ISparkChatService Chat { get; }

    /// <summary>Servicio de embeddings.</summary>
    public ISparkEmbeddingService Embedding { get; }

    /// <summary>Servicio de reranker.</summary>
    public ISparkRerankerService Reranker { get; }

    /// <summary>Servicio de NER.</summary>
    public ISparkNerService Ner { get; }

    /// <summary>
    /// Proxy del generador de respuestas remotas. El nombre coincide con el
    /// servicio que describe su contrato.
    /// </summary>
    public ISparkChatbotService Chatbot { get; }

    /// <summary>
    /// Constructor de uso fuera de ASP.NET Core: <c>new SparkClient("http://host")</c>.
    /// Cada servicio recibe su propio <c>HttpClient</c>, de modo que el timeout
    /// individual de embeddings, reranker y NER aplica sin quedar
    /// sobreescrito por el timeout genérico de chat. El constructor toma
    /// solo el host base, porque los puertos son convención de plataforma: 8000
    /// para chat, 8001 para embeddings, 8002 para el reranker, 8003 para NER y
    /// 8004 para chatbot.
    /// </summary>
    /// <param name="baseHost">Host sin puerto, por ejemplo "http://host".</param>
    /// <param name="configure">Permite ajustar timeouts o modelos por servicio.
    /// El callback se invoca después de asignar <paramref name="baseHost"/> y de
    /// fijar los valores por construcción, de modo que cualquier propiedad —la
    /// del host incluida— puede reasignarse dentro el callback.</param>
    public SparkClient(string baseHost = "http://spark-host.example", Action<SparkClientOptions>? configure = null)
    {
        var options = new SparkClientOptions { BaseHost = baseHost };
        configure?.Invoke(options);

        Chat = new SparkChatService(CrearHttpClient(options, options.ChatTimeout, "chat"), options, NullLogger<SparkChatService>.Instance);
        options.ValidarModoEmbeddings();
        var embeddingHttpClient = options.EmbeddingPorSilbo
            ? new HttpClient { Timeout = options.EmbeddingRequestTimeout }
            : CrearHttpClient(options, options.EmbeddingTimeout, "embed");
        Embedding = new SparkEmbeddingService(embeddingHttpClient, options, NullLogger<SparkEmbeddingService>.Instance);
        options.ValidarModoReranker();
        Reranker = new SparkRerankerService(
            CrearHttpClient(options, options.RerankerTimeout, "rerank"),
            options,
            NullLogger<SparkRerankerService>.Instance);
        Ner = new SparkNerService(
            CrearHttpClient(options, options.NerTimeout, "ner"),
            options,
            NullLogger<SparkNerService>.Instance);

        // El chatbot reutiliza el cliente de chat pero contra el puerto 8004: se
        // deriva una opción de chat con ese puerto, en vez de duplicar los
        // parámetros del proxy a mano.
        var chatbotOptions = new SparkClientOptions
        {
            BaseHost = options.BaseHost,
            ChatPort = options.ChatbotPort,
            ChatModel = options.ChatbotModel,
        };
        Chatbot = new SparkChatbotService(CrearHttpClient(options, options.ChatbotTimeout, "chatbot"), chatbotOptions, NullLogger<SparkChatbotService>.Instance);
    }

    /// <summary>
    /// Crea un <c>HttpClient</c> con su timeout y, si existe, su atribución.
    /// </summary>
    /// <param name="options">Opciones de cliente fuente de la cabecera de atribución.</param>
    /// <param name="timeout">Timeout aplicado al cliente creado.</param>
    /// <param name="operacion">Operación lógica del servicio.</param>
    /// <returns>El cliente HTTP construido.</returns>
    private static HttpClient CrearHttpClient(SparkClientOptions options, TimeSpan timeout, string operacion)
    {
        var client = new HttpClient { Timeout = timeout };
        SparkServiceCollectionExtensions.SellarAtribucion(client, options, operacion);
        return client;
    }

    /// <summary>
    /// Constructor de inyección de dependencias: recibe los servicios ya
    /// construidos, de modo que quien arme su grafo —en particular las
    /// <c>HttpClientFactory</c> de ASP.NET Core— decide el manejo y el ciclo de
    /// vida de cada uno.
    /// </summary>
    public SparkClient(
        ISparkChatService chat,
        ISparkEmbeddingService embedding,
        ISparkRerankerService reranker,
        ISparkNerService ner,
        ISparkChatbotService chatbot)
    {
        Chat = chat;
        Embedding = embedding;
        Reranker = reranker;
        Ner = ner;
        Chatbot = chatbot;
    }
}
