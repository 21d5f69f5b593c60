using Zenvaren.SparkClient.Chat.Interfaces;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace Zenvaren.SparkClient.Chat;

/// <summary>
/// Cliente del chatbot: el cliente de chat con las opciones propias del chatbot.
/// </summary>
internal sealed class SparkChatbotService : SparkChatService, ISparkChatbotService
{
    public SparkChatbotService(
        HttpClient httpClient,
        SparkClientOptions chatbotOptions,
        ILogger<SparkChatbotService> logger)
        : base(httpClient, chatbotOptions, logger)
    {
    }
}
