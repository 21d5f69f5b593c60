namespace Zenvaren.SparkClient.Reranker.Models;

public class SparkRerankResult
{
    /// <summary>Índice del documento en la lista de entrada.</summary>
    public int Index { get; set; }

    /// <summary>Puntuación de relevancia normalizada entre 0 y 1.</summary>
    public float RelevanceScore { get; set; }

    /// <summary>Texto del documento. Solo presente cuando <see cref="SparkRerankOptions.ReturnDocuments"/> es <c>true</c>.</summary>
    public string? Document { get; set; }
}
