using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvaren.SparkClient.Tests;

/// <summary>Manejador que guarda cada petición con su cuerpo y responde con la función dada.</summary>
internal sealed class Grabador(Func<HttpRequestMessage, string, HttpResponseMessage> responder) : HttpMessageHandler
{
    /// <summary>Entidad y lote válidos (UUID) para las peticiones por Silbo.</summary>
    public const string Entidad = "0f8fad5b-d9cb-469f-a165-70867728950e";
    public const string Lote = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    public List<(HttpRequestMessage Peticion, string Cuerpo)> Peticiones { get; } = [];

    /// <summary>
    /// Calls from every service land here in the order they were made, so tests can index
    /// Peticiones by call order.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded with an empty body, so tests that parse bodies
        // expect content to be present.
        var cuerpo = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Peticiones.Add((request, cuerpo));
        return responder(request, cuerpo);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>El cliente tal como lo arma AddSparkClient, con este manejador en lugar de la red.</summary>
    public SparkClient Cliente(Action<SparkClientOptions>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // This replaces the primary handler of every HttpClient the factory builds, so all
        // services share this one recorder instead of the network.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => this));
        services.AddSparkClient(configure);
        return services.BuildServiceProvider().GetRequiredService<SparkClient>();
    }
}
