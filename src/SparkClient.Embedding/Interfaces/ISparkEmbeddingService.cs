/*
 * Declares embedding of a single text or a batch of texts, returning float vectors, with optional
 * per-call options and cancellation for both.
 */
using Zenvaren.SparkClient.Embedding.Models;

namespace Zenvaren.SparkClient.Embedding.Interfaces;

/// <summary>Cliente de embeddings, por Spark o por el adaptador Silbo.</summary>
public interface ISparkEmbeddingService
{
    Task<float[]> EmbedAsync(string text,
                             SparkEmbeddingOptions? options = null,
                             CancellationToken cancellationToken = default);

    Task<IReadOnlyList<float[]>> EmbedBatchAsync(
            IEnumerable<string> texts,
            SparkEmbeddingOptions? options = null,
            CancellationToken cancellationToken = default);
}
