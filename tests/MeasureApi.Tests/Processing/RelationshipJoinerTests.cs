/*
 * Exercises RelationshipJoiner in two steps. ProcessRelationships derives the joins from the field
 * list and the related-cube map, and JoinCubeData then attaches matching related rows to each main
 * row under a lower-case key. The joined row is finally read back through NestedPathNavigator.
 */
using MeasureApi.Models;
using MeasureApi.Services.Processing;

namespace MeasureApi.Tests.Processing;

public class RelationshipJoinerTests
{
    [Fact]
    public void LeftJoin_ByRelationshipFieldAndOutgoingRelationship_MatchesKeysByValue()
    {
        // f2 joins through an outgoing relationship to field v1 of cube 8, and f3 joins through a
        // relationship field to cube 7. f4 describes the same join as f3 but is unselected.
        var fields = new List<CubeFieldDto>
        {
            new() { Id = "f1", Name = "cliente_id", IsSelected = true },
            new() { Id = "f2", Name = "Vendedor Id", IsSelected = true,
                OutgoingRelationships = new() { new() { TargetCubeId = 8, TargetFieldId = "v1" } } },
            new() { Id = "f3", Name = "Cliente", IsSelected = true, FieldCommonType = FieldCommonType.RelationshipField,
                RelationshipField = new() { RelatedCubeId = 7, JoinFieldName = "cliente_id", RelatedCubeFieldName = "id" } },
            new() { Id = "f4", Name = "Ignorado", IsSelected = false,
                RelationshipField = new() { RelatedCubeId = 7, JoinFieldName = "cliente_id", RelatedCubeFieldName = "id" } },
        };
        var related = new Dictionary<string, RelationshipCubeWithProfile>
        {
            ["Cliente"] = new() { Cube = new() { Id = 7, Name = "Clientes" } },
            ["Vendedor"] = new() { Cube = new() { Id = 8, Name = "Vendedores",
                GeneralBusinessIntegratorCubeFields = new() { new() { Id = "v1", Name = "Código" } } } },
        };
        // Keys differ in type across sides: "1" must meet 1, 2.0m must meet "2", and 10 must meet
        // 10.0. Matching therefore compares values, while cliente_id 3 and vendedor_id "11" find
        // nothing.
        var ana = new Dictionary<string, object> { ["id"] = 1, ["nome"] = "Ana" };
        var bia = new Dictionary<string, object> { ["id"] = "2", ["nome"] = "Bia" };
        var vic = new Dictionary<string, object> { ["codigo"] = 10.0, ["nome"] = "Vic" };
        var rows = new List<Dictionary<string, object>>
        {
            new() { ["cliente_id"] = "1", ["vendedor_id"] = 10 },
            new() { ["cliente_id"] = 2.0m, ["vendedor_id"] = "11" },
            new() { ["cliente_id"] = 3 },
        };
        var joiner = new RelationshipJoiner();

        var relationships = joiner.ProcessRelationships(fields, related);
        var joined = joiner.JoinCubeData(rows, new() { [7] = new() { ana, bia }, [8] = new() { vic } }, relationships);

        Assert.Equal(3, joined.Count);
        // Rows without a match are kept and get a null entry, which is what makes this a left
        // join.
        Assert.Equal(new object?[] { ana, bia, null }, joined.Select(r => r["cliente"]));
        Assert.Equal(new object?[] { vic, null, null }, joined.Select(r => r["vendedor"]));
        Assert.Equal("Ana", NestedPathNavigator.GetValues(joined[0], "cliente.nome").Single());
    }
}
