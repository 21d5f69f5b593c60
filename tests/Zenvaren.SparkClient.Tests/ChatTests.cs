using System.Text.Json;
using Zenvaren.SparkClient.Chat.Models;

namespace Zenvaren.SparkClient.Tests;

public class ChatTests
{
    [Fact]
    public async Task Chat_EnviaModeloYMensajesAlPuerto8000_YDevuelveLaRespuesta()
    {
        var grabador = new Grabador((_, _) => Grabador.Json("""{"choices":[{"message":{"role":"assistant","content":"hola"}}]}"""));
        var cliente = grabador.Cliente(o => { o.BaseHost = "http://spark"; o.ChatModel = "m-chat"; });

        var respuesta = await cliente.Chat.ChatAsync([new SparkChatMessage { Role = "user", Content = "¿qué tal?" }]);

        Assert.Equal("hola", respuesta);
        var (peticion, cuerpo) = Assert.Single(grabador.Peticiones);
        Assert.Equal("http://spark:8000/v1/chat/completions", peticion.RequestUri!.ToString());
        var json = JsonDocument.Parse(cuerpo).RootElement;
        Assert.Equal("m-chat", json.GetProperty("model").GetString());
        var mensaje = Assert.Single(json.GetProperty("messages").EnumerateArray());
        Assert.Equal("user", mensaje.GetProperty("role").GetString());
        Assert.Equal("¿qué tal?", mensaje.GetProperty("content").GetString());
    }
}
