/*
 * Declares entity extraction over a text, returning a read-only list of entities; page defaults to
 * 0 and options may be null.
 */
using Zenvaren.SparkClient.Ner.Models;

namespace Zenvaren.SparkClient.Ner.Interfaces;

/// <summary>Cliente del servicio de NER.</summary>
public interface ISparkNerService
{
    Task<IReadOnlyList<SparkNerEntity>> AnalyzeAsync(
        string text,
        int page = 0,
        SparkNerOptions? options = null,
        CancellationToken cancellationToken = default);
}
