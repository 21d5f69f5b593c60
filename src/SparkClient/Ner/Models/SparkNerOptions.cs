namespace Zenvaren.SparkClient.Ner.Models;

/// <summary>
/// Labels starts as an empty array rather than null, but the setter still accepts null. Page,
/// MinScore and Labels are stored as given, with no checks here.
/// </summary>
public class SparkNerOptions
{
    /// <summary>
    /// Página a la que pertenece el texto. <c>null</c> (default) usa el argumento <c>page</c>.
    /// </summary>
    public int? Page { get; set; }

    /// <summary>
    /// Umbral mínimo de score. Las entidades por debajo se filtran en el cliente.
    /// <c>0</c> (default) desactiva el filtrado.
    /// </summary>
    public float MinScore { get; set; } = 0f;

    /// <summary>
    /// Filtra el resultado a los labels indicados. Lista vacía u omitida devuelve todas.
    /// Valores válidos: <c>PER</c>, <c>LOC</c>, <c>ORG</c>, <c>DATE</c>.
    /// </summary>
    public IReadOnlyList<string> Labels { get; set; } = Array.Empty<string>();
}
