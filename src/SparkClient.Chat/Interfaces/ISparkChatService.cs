using Zenvaren.SparkClient.Chat.Models;

namespace Zenvaren.SparkClient.Chat.Interfaces;

/// <summary>Cliente del proxy de chat OpenAI-compatible.</summary>
public interface ISparkChatService
{
    Task<string> ChatAsync(IEnumerable<SparkChatMessage> messages, CancellationToken cancellationToken = default);
}
