/*
 * Checks the chat and chatbot services through the recording handler. Each call must post the
 * configured model and the messages to its own port under BaseHost and return the first choice's
 * content. A reply whose choices list is empty must end in an InvalidOperationException.
 */
using System.Text.Json;
using Zenvaren.SparkClient.Chat.Models;

namespace Zenvaren.SparkClient.Tests;

public class ChatTests
{
    [Theory]
    [InlineData(false, "http://spark:8000/v1/chat/completions", "m-chat")]
    [InlineData(true, "http://spark:8004/v1/chat/completions", "m-bot")]
    public async Task Chat_EnviaModeloYMensajesASuPuerto_YDevuelveLaRespuesta(bool chatbot, string url, string modelo)
    {
        // The canned reply holds one choice whose content "hola" is what ChatAsync should return,
        // whichever port was called.
        var grabador = new Grabador((_, _) => Grabador.Json("""{"choices":[{"message":{"role":"assistant","content":"hola"}}]}"""));
        var cliente = grabador.Cliente(o => { o.BaseHost = "http://spark"; o.ChatModel = "m-chat"; o.ChatbotModel = "m-bot"; });
        // Both services come from one client and one set of options, so only the port (8000 or
        // 8004) and the model ("m-chat" or "m-bot") tell them apart in the rows above.
        var servicio = chatbot ? cliente.Chatbot : cliente.Chat;

        var respuesta = await servicio.ChatAsync([new SparkChatMessage { Role = "user", Content = "¿qué tal?" }]);

        Assert.Equal("hola", respuesta);
        var (peticion, cuerpo) = Assert.Single(grabador.Peticiones);
        Assert.Equal(url, peticion.RequestUri!.ToString());
        var json = JsonDocument.Parse(cuerpo).RootElement;
        Assert.Equal(modelo, json.GetProperty("model").GetString());
        var mensaje = Assert.Single(json.GetProperty("messages").EnumerateArray());
        Assert.Equal("user", mensaje.GetProperty("role").GetString());
        Assert.Equal("¿qué tal?", mensaje.GetProperty("content").GetString());
    }

    [Fact]
    public async Task Chat_RespuestaSinContenido_Falla()
    {
        var cliente = new Grabador((_, _) => Grabador.Json("""{"choices":[]}""")).Cliente();

        // With no choice there is no content to return, so the call is expected to throw instead
        // of yielding an empty string.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.Chat.ChatAsync([]));
    }
}
