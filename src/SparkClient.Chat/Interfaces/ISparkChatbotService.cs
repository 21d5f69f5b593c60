namespace Zenvaren.SparkClient.Chat.Interfaces;

/// <summary>Cliente del chatbot: el mismo contrato que el chat, contra su propio puerto.</summary>
public interface ISparkChatbotService : ISparkChatService
{
}
