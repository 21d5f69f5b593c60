/*
 * Checks the NER service. It posts to port 8003 at /ner, and a page in the options wins over the
 * page argument. The reply's entities are filtered by MinScore and by the labels, then ordered by
 * start offset.
 */
using System.Text.Json;
using Zenvaren.SparkClient.Ner.Models;

namespace Zenvaren.SparkClient.Tests;

public class NerTests
{
    [Fact]
    public async Task Analiza_FiltraPorScoreYLabels_OrdenaPorInicio_YEnviaLaPaginaDeLasOpciones()
    {
        // Luis is dropped (0.3 < 0.5) and so is ACME (ORG is not in the labels). "per" matches
        // PER, so labels compare without case. Ana (start 0) comes before Madrid (start 20)
        // despite the reply order.
        var grabador = new Grabador((_, _) => Grabador.Json("""
            {"page":4,"entities":[
              {"text":"Madrid","label":"LOC","start":20,"end":26,"score":0.9},
              {"text":"Ana","label":"PER","start":0,"end":3,"score":0.8},
              {"text":"Luis","label":"PER","start":10,"end":14,"score":0.3},
              {"text":"ACME","label":"ORG","start":5,"end":9,"score":0.95}]}
            """));
        var cliente = grabador.Cliente(o => o.BaseHost = "http://spark");

        var entidades = await cliente.Ner.AnalyzeAsync("Ana ACME Luis vive en Madrid", 1,
            new SparkNerOptions { Page = 4, MinScore = 0.5f, Labels = ["per", "LOC"] });

        Assert.Equal(["Ana", "Madrid"], entidades.Select(e => e.Text));
        Assert.All(entidades, e => Assert.Equal(4, e.Page));
        var (peticion, cuerpo) = Assert.Single(grabador.Peticiones);
        Assert.Equal("http://spark:8003/ner", peticion.RequestUri!.ToString());
        Assert.Equal(4, JsonDocument.Parse(cuerpo).RootElement.GetProperty("page").GetInt32());

        // Sin página en las opciones vale la del argumento.
        await cliente.Ner.AnalyzeAsync("Ana", 2, new SparkNerOptions { MinScore = 0.5f });
        // The second request sends page 2 from the argument, since its options carry no page.
        Assert.Equal(2, JsonDocument.Parse(grabador.Peticiones[1].Cuerpo).RootElement.GetProperty("page").GetInt32());
    }
}
