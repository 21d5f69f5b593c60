namespace Zenvaren.SparkClient;

/// <summary>
/// Configuración única del cliente.
///
/// Un mismo <c>base_host</c> más puertos distintos cubre los servicios del
/// cluster interno. Cada servicio tiene su propio puerto en la capa del host, y
/// el cliente apunta siempre al puerto directo del servicio para evitar depender
/// de ingress o stickiness.
/// </summary>
public class SparkClientOptions
{
    /// <summary>
    /// Modelo del adaptador Silbo para embeddings.
    /// </summary>
    public const string SilboEmbeddingModel = "BAAI/bge-m3";

    /// <summary>
    /// Identidad del consumidor; si queda nulo no se sella nada.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Ambiente declarativo del consumidor; nulo en consumidores con un solo
    /// origen de vida.
    /// </summary>
    public string? ClientEnv { get; set; }

    /// <summary>URL base absoluta y sin ruta del adaptador Silbo.</summary>
    public string? SilboBaseUrl { get; set; }

    /// <summary>Llave de acceso al adaptador Silbo.</summary>
    public string? SilboApiKey { get; set; }

    /// <summary>Host con o sin puerto; por defecto el del cluster interno.</summary>
    public string BaseHost { get; set; } = "http://spark-host.example";

    /// <summary>Puerto del servicio de chat.</summary>
    public int ChatPort { get; set; } = 8000;

    /// <summary>Puerto del servicio de embeddings.</summary>
    public int EmbeddingPort { get; set; } = 8001;

    /// <summary>Puerto del servicio de reranker.</summary>
    public int RerankerPort { get; set; } = 8002;

    /// <summary>Puerto del servicio de NER.</summary>
    public int NerPort { get; set; } = 8003;

    /// <summary>Puerto del servicio del generador de respuestas (chatbot).</summary>
    public int ChatbotPort { get; set; } = 8004;

    /// <summary>Modelo que recibe el proxy de chat.</summary>
    public string ChatModel { get; set; } = "Qwen/Qwen3.5-122B-A10B-GPTQ-Int4";

    /// <summary>Modelo que recibe el servicio de embeddings del cluster interno.</summary>
    public string EmbeddingModel { get; set; } = "BAAI/bge-m3";

    /// <summary>Modelo chatbot instanciado en el despliegue actual.</summary>
    public string ChatbotModel { get; set; } = "google/gemma-4-E2B-it";

    /// <summary>Timeout usado por el cliente del servicio de chat; 1800 segundos para cubrir generaciones largas.</summary>
    public TimeSpan ChatTimeout { get; set; } = TimeSpan.FromSeconds(1800);

    /// <summary>Timeout del servicio del chatbot; menor que el de embeddings a propósito: el chatbot es el camino de respuesta conversacional y no puede quedar colgado largo rato si el modelo no responde.</summary>
    public TimeSpan ChatbotTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Timeout del cliente de embeddings.</summary>
    public TimeSpan EmbeddingTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Timeout del cliente de reranker.</summary>
    public TimeSpan RerankerTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Timeout del cliente de NER.</summary>
    public TimeSpan NerTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Timeout mínimo exigido por el proyecto para Silbo embeddings.</summary>
    public static readonly TimeSpan SilboEmbeddingMinTimeout = TimeSpan.FromSeconds(135);

    /// <summary>
    /// Modo de transporte del reranker. <c>spark</c> usa el servicio 8002 del
    /// cluster interno; <c>silbo</c> dirige la misma petición pública
    /// <c>/Rerank</c> al adaptador Silbo, traduciéndola primero a su convención
    /// de salida.
    /// </summary>
    public string RerankerTransportMode { get; set; } = "spark";

    /// <summary>
    /// Operación por la que Silbo expone el rerank. Es un parámetro de
    /// configuración y no algo embebido en el cliente, precisamente porque
    /// puede cambiar sin ligarse a un ciclo de release del consumidor.
    /// </summary>
    public string SilboRerankerOperation { get; set; } = "rerank";

    /// <summary>
    /// Modo de transporte de los embeddings. <c>spark</c> usa el servicio 8001
    /// del cluster interno; <c>silbo</c> dirige la misma petición pública
    /// <c>/Embed</c> al adaptador Silbo, traduciéndola desde su convención.
    /// </summary>
    public string EmbeddingTransportMode { get; set; } = "spark";

    /// <summary>True si el reranker resuelve por el adaptador Silbo.</summary>
    public bool RerankerPorSilbo => string.Equals(RerankerTransportMode, "silbo", StringComparison.Ordinal);

    /// <summary>
    /// Revisa la configuración antes de construir el cliente, para fallar al arranque y no en el
    /// primer rerank. El modo <c>silbo</c> exige el host, la llave y la operación: sin alguno de los
    /// tres el cliente construiría una URL absurda o se abriría sin credencial, y el fallo solo
    /// aparecería al llegar la petición.
    /// </summary>
    public void ValidarModoReranker()
    {
        var modo = RerankerTransportMode;
        if (modo != "spark" && modo != "silbo")
        {
            throw new InvalidOperationException("RerankerTransportMode debe ser 'spark' o 'silbo'.");
        }

        if (!RerankerPorSilbo)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SilboBaseUrl)
            || !Uri.TryCreate(SilboBaseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.AbsolutePath != "/" && baseUri.AbsolutePath != string.Empty))
        {
            throw new InvalidOperationException("El reranker en modo silbo exige SilboBaseUrl absoluta y sin ruta.");
        }

        if (string.IsNullOrWhiteSpace(SilboApiKey))
        {
            throw new InvalidOperationException("El reranker en modo silbo exige SilboApiKey.");
        }

        if (string.IsNullOrWhiteSpace(SilboRerankerOperation))
        {
            throw new InvalidOperationException("El reranker en modo silbo exige SilboRerankerOperation.");
        }
    }

    /// <summary>True si los embeddings se dirigen por el adaptador Silbo.</summary>
    public bool EmbeddingPorSilbo => string.Equals(EmbeddingTransportMode, "silbo", StringComparison.Ordinal);

    /// <summary>Valida la configuración de Silbo antes de construir el cliente.</summary>
    public void ValidarModoEmbeddings()
    {
        var modo = EmbeddingTransportMode;
        if (modo != "spark" && modo != "silbo")
        {
            throw new InvalidOperationException("EmbeddingTransportMode debe ser 'spark' o 'silbo'.");
        }

        if (!EmbeddingPorSilbo)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SilboBaseUrl)
            || !Uri.TryCreate(SilboBaseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.AbsolutePath != "/" && baseUri.AbsolutePath != string.Empty))
        {
            throw new InvalidOperationException("Los embeddings en modo silbo exigen SilboBaseUrl absoluta y sin ruta.");
        }

        if (string.IsNullOrWhiteSpace(SilboApiKey))
        {
            throw new InvalidOperationException("Los embeddings en modo silbo exigen SilboApiKey.");
        }

        if (!string.Equals(EmbeddingModel, SilboEmbeddingModel, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Los embeddings en modo silbo exigen EmbeddingModel 'BAAI/bge-m3'.");
        }
    }

    /// <summary>Base URL del proxy de chat, construida con puerto 8000 explícito.</summary>
    public string ChatBaseUrl => $"{BaseHost.TrimEnd('/')}:{ChatPort}";

    /// <summary>Dirección publicada del embedding, conservada para diagnóstico.</summary>
    public string EmbeddingBaseUrl => $"{BaseHost.TrimEnd('/')}:{EmbeddingPort}";

    /// <summary>Base que realmente recibe la petición de embeddings: el peer de ADR-012 en modo
    /// Spark o el endpoint publicado en modo Silbo.</summary>
    public string EmbeddingRequestBaseUrl => EmbeddingPorSilbo
        ? SilboBaseUrl!.TrimEnd('/')
        : EmbeddingBaseUrl;

    /// <summary>Timeout efectivo de la petición, acotando el de Silbo al contrato.</summary>
    public TimeSpan EmbeddingRequestTimeout => EmbeddingPorSilbo && EmbeddingTimeout < SilboEmbeddingMinTimeout
        ? SilboEmbeddingMinTimeout
        : EmbeddingTimeout;

    /// <summary>
    /// Dirección publicada del reranker, conservada para diagnóstico.
    /// </summary>
    public string RerankerBaseUrl => $"{BaseHost.TrimEnd('/')}:{RerankerPort}";

    /// <summary>
    /// Base que realmente recibe la petición de rerank: el peer de ADR-012 en modo spark, o el
    /// endpoint Silbo publicado si se decide esa opción por construcción.
    /// </summary>
    public string RerankerRequestBaseUrl => RerankerPorSilbo
        ? SilboBaseUrl!.TrimEnd('/')
        : RerankerBaseUrl;

    /// <summary>Base URL del servicio de NER, construida con puerto 8003 explícito.</summary>
    public string NerBaseUrl => $"{BaseHost.TrimEnd('/')}:{NerPort}";

    /// <summary>Base URL del chatbot propio, construida con puerto 8004 explícito (puerto interno del servicio dentro del cluster interno).</summary>
    public string ChatbotBaseUrl => $"{BaseHost.TrimEnd('/')}:{ChatbotPort}";
}
