using Zenvaren.SparkClient.Chat;
using Zenvaren.SparkClient.Chat.Interfaces;
using Zenvaren.SparkClient.Embedding;
using Zenvaren.SparkClient.Embedding.Interfaces;
using Zenvaren.SparkClient.Ner;
using Zenvaren.SparkClient.Ner.Interfaces;
using Zenvaren.SparkClient.Reranker;
using Zenvaren.SparkClient.Reranker.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvaren.SparkClient;

/// <summary>
/// Registro en <c>IServiceCollection</c> del cliente y de cada servicio por su
/// puerto. Cada servicio queda ligado a su propio <c>HttpClient</c> mediante
/// nombre, lo que permite fijar timeouts distintos por puerto sin afectar al
/// resto.
/// </summary>
public static class SparkServiceCollectionExtensions
{
    /// <summary>
    /// Registra configuración, proxies y el agrupador tipado.
    /// </summary>
    /// <param name="services">Colección de servicios que recibe registros.</param>
    /// <param name="configure">Permite ajustar timeouts o modelos antes de crear interfaces HTTP.</param>
    /// <returns>La misma colección para encadenar registros.</returns>
    public static IServiceCollection AddSparkClient(
        this IServiceCollection services,
        Action<SparkClientOptions>? configure = null)
    {
        var builder = services.AddOptions<SparkClientOptions>();
        if (configure != null)
        {
            builder.Configure(configure);
        }

        // Cada servicio se registra con su propio HttpClient y se liga por nombre
        // lógico, lo que permite fijar timeouts distintos por puerto sin mezclarse.
        services.AddHttpClient(SparkClientNames.Chat, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            client.BaseAddress = new Uri(opts.ChatBaseUrl);
            client.Timeout = opts.ChatTimeout;
            SellarAtribucion(client, opts, "chat");
        });

        services.AddHttpClient(SparkClientNames.Embedding, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            opts.ValidarModoEmbeddings();
            client.BaseAddress = new Uri(opts.EmbeddingRequestBaseUrl);
            client.Timeout = opts.EmbeddingRequestTimeout;
            if (!opts.EmbeddingPorSilbo)
            {
                SellarAtribucion(client, opts, "embed");
            }
        });

        services.AddHttpClient(SparkClientNames.Reranker, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            opts.ValidarModoReranker();
            client.BaseAddress = new Uri(opts.RerankerRequestBaseUrl);
            client.Timeout = opts.RerankerTimeout;
            SellarAtribucion(client, opts, "rerank");
        });

        services.AddHttpClient(SparkClientNames.Ner, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            client.BaseAddress = new Uri(opts.NerBaseUrl);
            client.Timeout = opts.NerTimeout;
            SellarAtribucion(client, opts, "ner");
        });

        services.AddHttpClient(SparkClientNames.Chatbot, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            client.BaseAddress = new Uri(opts.ChatbotBaseUrl);
            client.Timeout = opts.ChatbotTimeout;
            SellarAtribucion(client, opts, "chatbot");
        });

        // Los proxies van como singleton; la atribución se sella al crear el
        // cliente, no por petición.
        services.AddSingleton<ISparkChatService>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<SparkChatService>>();
            return new SparkChatService(factory.CreateClient(SparkClientNames.Chat), opts, logger);
        });
        services.AddSingleton<ISparkEmbeddingService>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<SparkEmbeddingService>>();
            return new SparkEmbeddingService(factory.CreateClient(SparkClientNames.Embedding), opts, logger);
        });
        services.AddSingleton<ISparkRerankerService>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<SparkRerankerService>>();
            return new SparkRerankerService(factory.CreateClient(SparkClientNames.Reranker), opts, logger);
        });
        services.AddSingleton<ISparkNerService>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<SparkNerService>>();
            return new SparkNerService(factory.CreateClient(SparkClientNames.Ner), opts, logger);
        });

        // El chatbot reutiliza el cliente de chat apuntando al puerto 8004. Se
        // construye con una opción derivada en vez de duplicar la lógica del
        // proxy: la única diferencia respecto a chat son el puerto, el modelo y el timeout.
        services.AddSingleton<ISparkChatbotService>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var opts = sp.GetRequiredService<IOptions<SparkClientOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<SparkChatbotService>>();
            var chatbotOptions = new SparkClientOptions
            {
                BaseHost = opts.BaseHost,
                ChatPort = opts.ChatbotPort,
                ChatModel = opts.ChatbotModel,
            };
            return new SparkChatbotService(factory.CreateClient(SparkClientNames.Chatbot), chatbotOptions, logger);
        });

        services.AddSingleton(sp => new SparkClient(
            sp.GetRequiredService<ISparkChatService>(),
            sp.GetRequiredService<ISparkEmbeddingService>(),
            sp.GetRequiredService<ISparkRerankerService>(),
            sp.GetRequiredService<ISparkNerService>(),
            sp.GetRequiredService<ISparkChatbotService>()));

        return services;
    }

    /// <summary>Nombres estables bajo los que cada servicio obtiene su cliente.</summary>
    internal static class SparkClientNames
    {
        public const string Chat = "Zenvaren.SparkClient.Chat";
        public const string Embedding = "Zenvaren.SparkClient.Embedding";
        public const string Reranker = "Zenvaren.SparkClient.Reranker";
        public const string Ner = "Zenvaren.SparkClient.Ner";
        public const string Chatbot = "Zenvaren.SparkClient.Chatbot";
    }

    /// <summary>
    /// Fija las cabeceras de atribución en el cliente recién creado. Cabecera
    /// única por concepto, coherente con el contrato: un valor vacío se omite,
    /// para no declarar una identidad que no existe.
    /// </summary>
    internal static void SellarAtribucion(HttpClient client, SparkClientOptions opts, string operacion)
    {
        if (string.IsNullOrWhiteSpace(opts.ClientId))
        {
            return;
        }

        client.DefaultRequestHeaders.Remove("X-Client-Id");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Id", Sanear(opts.ClientId, 32));
        client.DefaultRequestHeaders.Remove("X-Client-Op");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Op", Sanear(operacion, 32));
        if (!string.IsNullOrWhiteSpace(opts.ClientEnv))
        {
            client.DefaultRequestHeaders.Remove("X-Client-Env");
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Env", Sanear(opts.ClientEnv, 8));
        }
    }

    /// <summary>Normaliza al conjunto que el contrato admite y acota la longitud.</summary>
    internal static string Sanear(string valor, int maximo)
    {
        var sb = new System.Text.StringBuilder(valor.Length);
        foreach (var c in valor.Trim())
        {
            var valido = (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c is '.' or '_' or ':' or '-';
            sb.Append(valido ? char.ToLowerInvariant(c) : '_');
        }

        return sb.Length > maximo ? sb.ToString(0, maximo) : sb.ToString();
    }
}
