namespace Zenvaren.SparkClient.Chat.Models;

public class SparkChatMessage
{
    /// <summary>Rol del autor del mensaje: <c>system</c>, <c>user</c> o <c>assistant</c>.</summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>Texto del mensaje.</summary>
    public string Content { get; set; } = string.Empty;
}
