// Stand-in de Spark y del adaptador Silbo: no es ningún modelo, solo una app mínima que escucha en
// 127.0.0.1 en los puertos por defecto del cliente y calcula cada respuesta a partir de la petición,
// para que la librería se pueda ejecutar de punta a punta sin el cluster. Chat en 8000 y chatbot en
// 8004, embeddings en 8001, reranker en 8002, NER en 8003 y Silbo (embeddings y rerank) en 8005.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
foreach (var puerto in new[] { 8000, 8001, 8002, 8003, 8004, 8005 })
    app.Urls.Add($"http://127.0.0.1:{puerto}");

app.MapPost("/v1/chat/completions", (JsonObject req) =>
{
    var mensajes = req["messages"]!.AsArray();
    var texto = $"[{req["model"]}] {mensajes.Count} mensajes; el último dice: {mensajes[^1]?["content"]}";
    return new { choices = new[] { new { index = 0, message = new { role = "assistant", content = texto } } } };
}).RequireHost("*:8000", "*:8004");

app.MapPost("/v1/embeddings", (JsonObject req) => Embeddings(req)).RequireHost("*:8001");
app.MapPost("/v1/rerank", (JsonObject req) => Rerank(req)).RequireHost("*:8002");

app.MapPost("/ner", (JsonObject req) =>
{
    // Fechas como 12/03/2024 son DATE; las rachas de palabras con mayúscula inicial, PER.
    var texto = req["text"]!.ToString();
    var entidades = Regex.Matches(texto, @"\b\d{1,2}/\d{1,2}/\d{4}\b").Select(m => (m, label: "DATE"))
        .Concat(Regex.Matches(texto, @"\b\p{Lu}\p{Ll}+(?:\s+\p{Lu}\p{Ll}+)*").Select(m => (m, label: "PER")))
        .Select(e => new
        {
            text = e.m.Value, e.label, start = e.m.Index, end = e.m.Index + e.m.Length,
            score = Math.Round(1 - 1.0 / (e.m.Length + 1), 2),
        });
    return new { entities = entidades, page = (int?)req["page"] ?? 0 };
}).RequireHost("*:8003");

app.MapPost("/v1/embeddings", (HttpRequest http, JsonObject req) =>
    RechazoSilbo(http) ?? (req["model"]?.ToString() == "BAAI/bge-m3"
        ? Results.Ok(Embeddings(req))
        : Results.Json(new { code = "unsupported_model" }, statusCode: 400))).RequireHost("*:8005");
app.MapPost("/v1/rerank", (HttpRequest http, JsonObject req) =>
    RechazoSilbo(http) ?? Results.Ok(Rerank(req))).RequireHost("*:8005");

app.Run();

// Silbo exige la llave y las cabeceras de atribución; sus errores solo llevan el código.
static IResult? RechazoSilbo(HttpRequest http)
{
    var h = http.Headers;
    string? codigo =
        !h.Authorization.ToString().StartsWith("Bearer ") || h.Authorization.ToString().Length <= 7 ? "unauthorized"
        : string.IsNullOrWhiteSpace(h["X-Silbo-Operation"]) ? "missing_operation"
        : h["X-Silbo-Service-Class"].ToString() is not ("interactive" or "background") ? "invalid_service_class"
        : !Guid.TryParse(h["X-Silbo-Entity-Id"], out _) ? "invalid_entity_id"
        : null;
    return codigo is null ? null : Results.Json(new { code = codigo }, statusCode: codigo == "unauthorized" ? 401 : 400);
}

// Un vector por texto, en orden: bolsa de bigramas de caracteres con hash, normalizada.
static object Embeddings(JsonObject req) => new
{
    model = req["model"]?.ToString(),
    data = req["input"]!.AsArray().Select((t, i) => new { index = i, embedding = Vector(t!.ToString()) }),
};

static float[] Vector(string texto)
{
    var v = new float[64];
    var t = $" {texto.ToLowerInvariant()} ";
    for (var i = 0; i + 1 < t.Length; i++)
        v[(t[i] * 31 + t[i + 1]) % v.Length]++;
    var norma = MathF.Sqrt(v.Sum(x => x * x));
    return v.Select(x => x / norma).ToArray();
}

// La puntuación de cada documento es la parte de las palabras de la consulta que contiene.
static object Rerank(JsonObject req)
{
    var consulta = Palabras(req["query"]!.ToString());
    var resultados = req["documents"]!.AsArray()
        .Select((d, i) => new
        {
            index = i,
            relevance_score = consulta.Count == 0 ? 0f : (float)consulta.Count(Palabras(d!.ToString()).Contains) / consulta.Count,
        })
        .OrderByDescending(r => r.relevance_score);
    var topN = (int?)req["top_n"];
    return new { results = topN is null ? resultados.ToList() : resultados.Take(topN.Value).ToList() };
}

static HashSet<string> Palabras(string texto) =>
    Regex.Split(texto.ToLowerInvariant(), @"\W+").Where(p => p.Length > 0).ToHashSet();
