namespace Zenvaren.SparkClient.Ner.Models;

public class SparkNerEntity
{
    /// <summary>Texto de la entidad tal cual aparece en el input.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Label del modelo, con el prefijo B-/I- eliminado.
    /// Valores habituales: <c>PER</c>, <c>LOC</c>, <c>ORG</c>, <c>DATE</c>.
    /// </summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Offset de char del inicio en el input original.</summary>
    public int Start { get; set; }

    /// <summary>Offset de char del final en el input original (exclusivo).</summary>
    public int End { get; set; }

    /// <summary>Score del span completo con logit_sum post-CRF.</summary>
    public float Score { get; set; }

    /// <summary>Página del input original a la que pertenece la entidad.</summary>
    public int Page { get; set; }
}
