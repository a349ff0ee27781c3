/*
 * Turns the relationship settings on a cube's selected fields into join descriptions, then applies
 * them to the cube's rows. ProcessRelationships reads each selected field's own RelationshipField
 * and its OutgoingRelationships, and Add files every complete one under its related cube id.
 * JoinCubeData takes that result and the rows already loaded for each related cube. For each join
 * it builds a key lookup and writes the matched related row, or null, into every main row under
 * the normalized target name. Both sides of a match go through KeyOf, so matching depends on the
 * text form it gives a value.
 */
using System.Globalization;
using System.Text.Json;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Junta às linhas de um cubo os registros dos cubos relacionados. É um left join: nenhuma linha
/// principal é descartada, e as chaves se comparam pelo valor (1, 1.0 e "1" casam).
/// </summary>
public class RelationshipJoiner : IRelationshipJoiner
{
    /// <summary>
    /// Null fields or a null related-cube dictionary act as empty lists, which gives a result with
    /// no joins.
    /// </summary>
    public RelationshipProcessResult ProcessRelationships(
        List<CubeFieldDto>? fields,
        Dictionary<string, RelationshipCubeWithProfile>? cubesWithRelationship)
    {
        var result = new RelationshipProcessResult();
        var related = cubesWithRelationship ?? new Dictionary<string, RelationshipCubeWithProfile>();

        foreach (var field in fields ?? new List<CubeFieldDto>())
        {
            if (!field.IsSelected) continue;

            var relationship = field.RelationshipField;
            if (relationship?.RelatedCubeId != null)
            {
                // The field itself receives the join here: JoinFieldName is read from the main
                // rows and RelatedCubeFieldName from the related cube's rows.
                Add(result, relationship.RelatedCubeId.Value, relationship.JoinFieldName, relationship.RelatedCubeFieldName, field.Name);
            }

            foreach (var outgoing in field.OutgoingRelationships ?? new List<OutgoingRelationshipDto>())
            {
                // O id do campo de destino vira nome pelos campos do cubo relacionado; a chave do
                // dicionário de cubos relacionados é o nome do campo de relacionamento.
                var target = related.FirstOrDefault(r => r.Value.Cube?.Id != null && r.Value.Cube.Id == outgoing.TargetCubeId);
                // If no related entry has a cube whose Id is TargetCubeId, the default pair has a
                // null Value, so targetField is null and the relationship is dropped. When several
                // entries match, only the first counts.
                var targetField = target.Value?.Cube?.GeneralBusinessIntegratorCubeFields?.FirstOrDefault(f => f.Id == outgoing.TargetFieldId);
                if (targetField != null)
                {
                    // TargetCubeId cannot be null here, because it equalled a non-null cube Id.
                    Add(result, outgoing.TargetCubeId!.Value, field.Name, targetField.Name, target.Key);
                }
            }
        }

        return result;
    }

    public List<Dictionary<string, object>> JoinCubeData(
        List<Dictionary<string, object>> rows,
        Dictionary<int, List<Dictionary<string, object>>> relatedCubesData,
        RelationshipProcessResult relationships)
    {
        // A related cube missing from relatedCubesData is skipped, so its target fields are not
        // added to the rows at all. A key miss is different: it writes null.
        foreach (var (relatedCubeId, joins) in relationships.JoinInfoByRelatedCubeId)
        {
            if (!relatedCubesData.TryGetValue(relatedCubeId, out var relatedRows)) continue;

            foreach (var join in joins)
            {
                // Com chaves repetidas no cubo relacionado, vale o primeiro registro.
                var lookup = new Dictionary<string, Dictionary<string, object>>();
                foreach (var relatedRow in relatedRows)
                {
                    var key = KeyOf(relatedRow, join.RelatedFieldName);
                    if (key != null) lookup.TryAdd(key, relatedRow);
                }

                foreach (var row in rows)
                {
                    var key = KeyOf(row, join.LocalFieldName);
                    // Rows are changed in place. Joins that share a TargetFieldName overwrite each
                    // other, and the last one applied wins.
                    row[join.TargetFieldName] = key != null && lookup.TryGetValue(key, out var match) ? match : null!;
                }
            }
        }

        return rows;
    }

    private static void Add(RelationshipProcessResult result, int relatedCubeId, string? localField, string? relatedField, string? targetField)
    {
        // A join that lacks any of the three names is dropped without notice, for example an
        // outgoing relationship whose dictionary key is blank.
        if (string.IsNullOrWhiteSpace(localField) || string.IsNullOrWhiteSpace(relatedField) || string.IsNullOrWhiteSpace(targetField)) return;

        if (!result.JoinInfoByRelatedCubeId.TryGetValue(relatedCubeId, out var joins))
        {
            result.JoinInfoByRelatedCubeId[relatedCubeId] = joins = new List<RelationshipJoinInfo>();
        }
        joins.Add(new RelationshipJoinInfo
        {
            RelatedCubeId = relatedCubeId,
            LocalFieldName = localField,
            RelatedFieldName = relatedField,
            TargetFieldName = FieldNormalizer.NormalizeFieldName(targetField)
        });
    }

    /// <summary>
    /// Chave de comparação: números (também em texto) na forma canônica, ex.: 1, 1.0 e "1" → "1".
    /// </summary>
    private static string? KeyOf(Dictionary<string, object> row, string fieldName)
    {
        // Only the first value found along the field path is compared.
        var value = NestedPathNavigator.GetValues(row, fieldName).FirstOrDefault();
        var text = value switch
        {
            null => null,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement element => element.GetRawText(),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
        if (text == null) return null;
        // NumberStyles.Float also accepts exponents, so "1e2" and 100 both give "100". G29 drops
        // trailing zeros, so "1.50" gives "1.5". Text that is not a number is only trimmed.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("G29", CultureInfo.InvariantCulture)
            : text.Trim();
    }
}
