// Ejemplo corto: una llamada a cada servicio, contra el host del primer argumento.
using Zenvaren.SparkClient;
using Zenvaren.SparkClient.Chat.Models;

// The first command-line argument is used as the host when one is given; otherwise the client
// falls back to the local loopback address.
var cliente = new SparkClient(args.Length > 0 ? args[0] : "http://127.0.0.1");

SparkChatMessage[] conversacion =
[
    new() { Role = "system", Content = "Responde en español." },
    new() { Role = "user", Content = "¿Qué hace un reranker?" },
];
// Both chat services receive the same two-message conversation, with the system instruction ahead
// of the user question.
Console.WriteLine($"Chat: {await cliente.Chat.ChatAsync(conversacion)}");
Console.WriteLine($"Chatbot: {await cliente.Chatbot.ChatAsync(conversacion)}");

var vectores = await cliente.Embedding.EmbedBatchAsync(["el gato duerme", "el perro duerme"]);
// This prints how many vectors came back and the length of the first one, which gives the
// embedding dimension.
Console.WriteLine($"Embeddings: {vectores.Count} vectores de dimensión {vectores[0].Length}");

string[] documentos = ["el gato duerme en el sofá", "la bolsa sube hoy", "un gato negro"];
// Each result's Index and its RelevanceScore, formatted to two decimals, are printed in the order
// the reranker returns them.
foreach (var r in await cliente.Reranker.RerankAsync("gato que duerme", documentos))
    Console.WriteLine($"Rerank: documento {r.Index}, score {r.RelevanceScore:0.00}");

// Each entity's Start and End are printed as a half-open span after its label and text.
foreach (var e in await cliente.Ner.AnalyzeAsync("María López firmó el contrato el 12/03/2024."))
    Console.WriteLine($"NER: {e.Label} '{e.Text}' [{e.Start}, {e.End}) score {e.Score:0.00}");
