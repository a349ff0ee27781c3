namespace MeasureApi.Models;

/// <summary>
/// Informações de join entre tabela relacionada e campo local (DataBase).
/// </summary>
public class RelationshipJoinInfo
{
    /// <summary>
    /// ID do cubo/tabela relacionada.
    /// </summary>
    public int RelatedCubeId { get; set; }

    /// <summary>
    /// Nome do campo local na tabela DataBase (QuerySource).
    /// </summary>
    public string LocalFieldName { get; set; } = string.Empty;

    /// <summary>
    /// Nome do campo na tabela relacionada.
    /// </summary>
    public string RelatedFieldName { get; set; } = string.Empty;

    /// <summary>
    /// Nome normalizado do campo de relacionamento: chave da linha principal que recebe o registro
    /// relacionado (ex.: "cliente", lido depois como "cliente.nome").
    /// </summary>
    public string TargetFieldName { get; set; } = string.Empty;
}

/// <summary>
/// Resultado do processamento de relacionamentos de um cubo.
/// </summary>
public class RelationshipProcessResult
{
    /// <summary>
    /// Dados em formato raw (Dictionary) de cada tabela relacionada processada.
    /// Chave: RelatedCubeId, Valor: lista de registros da tabela relacionada.
    /// </summary>
    public Dictionary<int, List<Dictionary<string, object>>> RawDataByRelatedCubeId { get; set; } = new();

    /// <summary>
    /// Informações de join por tabela relacionada.
    /// Chave: RelatedCubeId, Valor: lista de campos de join.
    /// </summary>
    public Dictionary<int, List<RelationshipJoinInfo>> JoinInfoByRelatedCubeId { get; set; } = new();
}
