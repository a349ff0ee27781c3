using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Interface para a junção das linhas de um cubo com as dos cubos relacionados.
/// </summary>
public interface IRelationshipJoiner
{
    /// <summary>
    /// Monta as informações de join a partir dos campos selecionados do cubo (RelationshipField e
    /// OutgoingRelationships) e dos cubos relacionados, cuja chave é o nome do campo de relacionamento.
    /// </summary>
    RelationshipProcessResult ProcessRelationships(
        List<CubeFieldDto>? fields,
        Dictionary<string, RelationshipCubeWithProfile>? cubesWithRelationship);

    /// <summary>
    /// Junta (left join) a cada linha o registro relacionado, sob o nome do campo de relacionamento.
    /// </summary>
    List<Dictionary<string, object>> JoinCubeData(
        List<Dictionary<string, object>> rows,
        Dictionary<int, List<Dictionary<string, object>>> relatedCubesData,
        RelationshipProcessResult relationships);
}
