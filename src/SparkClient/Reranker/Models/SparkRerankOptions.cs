namespace Zenvaren.SparkClient.Reranker.Models;

/// <summary>
/// A new instance has TopN, BatchId and both Silbo fields set to null and ReturnDocuments set to
/// false. No setter checks its value, so a zero or negative TopN is stored as given.
/// </summary>
public class SparkRerankOptions
{
    /// <summary>
    /// Número máximo de documentos a devolver ordenados por score descendente.
    /// <c>null</c> devuelve todos los documentos rankeados.
    /// </summary>
    public int? TopN { get; set; }

    /// <summary>
    /// Si <c>true</c>, incluye el texto original del documento en cada
    /// <see cref="SparkRerankResult"/>. Por defecto <c>false</c> para minimizar
    /// el ancho de banda en el flujo RAG documental.
    /// </summary>
    public bool ReturnDocuments { get; set; }

    /// <summary>
    /// Identificador de procedencia para trazabilidad (RCLs e incidencias), tanto
    /// estándar como por Silbo.
    /// </summary>
    public string?          BatchId         { get; set; }

    /// <summary>
    /// Entidad consumidora de la petición. Solo en la vía por Silbo; a la
    /// Spark estándar no se envía.
    /// </summary>
    public string?          SilboEntityId   { get; set; }

    /// <summary>
    /// Clase de servicio de Silbo. <c>null</c> ⇒ <c>interactive</c>.
    /// </summary>
    public string? SilboServiceClass { get; set; }
}
