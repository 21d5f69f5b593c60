namespace Zenvaren.SparkClient.Embedding.Models;

/// <summary>Límites de <c>POST /v1/embeddings</c> en Silbo.</summary>
public static class SparkEmbeddingLimits
{
    public const int MaxTextsPerRequest = 1024;
    public const int MaxInteractiveCodePoints = 16_384;
    public const int MaxBackgroundCodePoints = 4_194_304;
    public const string InteractiveServiceClass = "interactive";
    public const string BackgroundServiceClass = "background";

    /// <summary>Puntos de código de un texto: cada rune cuenta uno, no cada unidad UTF-16.</summary>
    public static int CountCodePoints(string text)
    {
        var puntos = 0;
        foreach (var rune in text.EnumerateRunes())
            puntos++;
        return puntos;
    }

    /// <summary>Puntos de código de un lote.</summary>
    public static long CountCodePoints(IEnumerable<string> texts)
    {
        long puntos = 0;
        foreach (var text in texts)
            puntos += CountCodePoints(text);
        return puntos;
    }
}

public class SparkEmbeddingOptions
{
    // Modelo de embeddings; si no se indica se usa el de la configuración del cliente.
    // Si guardaste los vectores con otro modelo, usa el mismo aquí para poder compararlos.
    public string? Model { get; set; }

    /// <summary>
    /// Identificador que agrupa las peticiones de una misma ingesta. Va en la cabecera de
    /// lote; por Silbo solo se envía si es un UUID.
    /// </summary>
    public string? BatchId { get; set; }

    /// <summary>Entidad de la petición cuando los embeddings van por Silbo; Spark la ignora. Obligatoria entonces.</summary>
    public string? SilboEntityId { get; set; }

    /// <summary>Clase de servicio, <c>interactive</c> o <c>background</c>; obligatoria cuando los embeddings van por Silbo.</summary>
    public string? SilboServiceClass { get; set; }

    /// <summary>Operación del catálogo de Silbo; obligatoria cuando los embeddings van por Silbo.</summary>
    public string? SilboOperation { get; set; }
}
