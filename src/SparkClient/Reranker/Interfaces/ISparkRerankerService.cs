using Zenvaren.SparkClient.Reranker.Models;

namespace Zenvaren.SparkClient.Reranker.Interfaces;

/// <summary>Cliente del reranker, por Spark o por el adaptador Silbo.</summary>
public interface ISparkRerankerService
{
    Task<IReadOnlyList<SparkRerankResult>> RerankAsync(
        string                query,
        IEnumerable<string>   documents,
        int?                  topN             = null,
        SparkRerankOptions?   options          = null,
        CancellationToken     cancellationToken = default);
}
