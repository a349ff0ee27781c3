/*
 * Runs CubeProcessingPipeline built from the same service registrations as the service, giving it
 * a prepared DataFetchResult and related-cube rows instead of fetching anything. The test checks
 * calculated fields, the join to a related cube, and monthly measures with no filter, a date
 * filter and an empty filter group. It runs both with and without raw data in the response.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.Processing;

public class CubeProcessingPipelineTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Process_CalculatesFieldsJoinsRelatedCubeAndGroupsMeasureByMonth(bool doNotSendCubeRawData)
    {
        // Mesmos registros do Program.cs para as classes envolvidas
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddTransient<IFieldProcessor, FieldProcessor>();
        services.AddTransient<IMeasureProcessor, MeasureProcessor>();
        services.AddTransient<IRelationshipJoiner, RelationshipJoiner>();
        services.AddTransient<ICubeProcessingPipeline, CubeProcessingPipeline>();
        var pipeline = services.BuildServiceProvider().GetRequiredService<ICubeProcessingPipeline>();

        CubeFieldDto Field(string name, string? formula = null) => new() { Id = name, Name = name, IsSelected = true, Formula = formula };
        var request = new CubeProcessRequest
        {
            Cube = new CubeDto
            {
                Id = 3, Name = "Vendas",
                GeneralBusinessIntegratorCubeFields = new()
                {
                    Field("Data"), Field("Preço"), Field("Quantidade"), Field("Cliente Id"),
                    Field("Total", "[preco] * [quantidade]"),
                    new() { Id = "rel", Name = "Cliente", IsSelected = true, FieldCommonType = FieldCommonType.RelationshipField,
                        RelationshipField = new() { RelatedCubeId = 7, JoinFieldName = "Cliente Id", RelatedCubeFieldName = "id" } },
                },
                GeneralBusinessConnectorConfigCustomVariables = new()
                {
                    new() { Id = 1, Name = "Vendas por cliente", DataFieldName = "Data", GroupFieldName = "cliente.nome",
                        ValueFieldName = "Total", AggregationType = (int)AggregationType.Sum },
                    new() { Id = 2, Name = "Depois de 15/01", DataFieldName = "Data", GroupFieldName = "cliente.nome",
                        ValueFieldName = "Total", AggregationType = (int)AggregationType.Sum, Filters = new() { new() { FilterItems = new()
                        { new() { ValueFieldName = "Data", ComparisonType = ComparisonType.Bigger, Value = "2025-01-15" } } } } },
                    new() { Id = 3, Name = "Filtro vazio", DataFieldName = "Data", GroupFieldName = "cliente.nome",
                        ValueFieldName = "Total", AggregationType = (int)AggregationType.Sum, Filters = new() { new() { FilterItems = new() } } },
                },
            },
            Profile = new ProfileConnectionConfig(),
            CubesWithRelationship = new() { ["Cliente"] = new() { Cube = new() { Id = 7, Name = "Clientes" } } },
            Options = new ProcessingOptions { DoNotSendCubeRawData = doNotSendCubeRawData },
        };
        // Cliente Id arrives as the int 1, the string "2", 1 and 9. "2" still joins to id 2, and 9
        // matches no client. Totals are 20, 5, 9 and 4.
        var fetch = new DataFetchResult
        {
            Success = true, TimeToGetData = 12.5, FromCache = true,
            Fields = new() { "data", "preco", "quantidade", "cliente_id" },
            Rows = new()
            {
                new() { "2025-01-10", 10.0, 2, 1 },
                new() { "2025-01-20", 5.0, 1, "2" },
                new() { "2025-02-05", 3.0, 3, 1 },
                new() { "2025-02-06", 4.0, 1, 9 },
            },
        };
        // Related rows are keyed by cube id, here matching RelatedCubeId 7.
        var related = new Dictionary<int, List<Dictionary<string, object>>>
        {
            [7] = new() { new() { ["id"] = 1, ["nome"] = "Ana" }, new() { ["id"] = 2, ["nome"] = "Bia" } },
        };

        var response = await pipeline.ProcessAsync(request, fetch, related);

        Assert.True(response.Success);
        Assert.Equal(3, response.CubeId);
        Assert.Equal(12.5, response.TimeToGetData);
        Assert.True(response.FromCache);
        Assert.Empty(response.FormulaErrors!);
        Dictionary<string, SortedDictionary<string, double>> Monthly(int id) =>
            response.MeasuresData!.Single(m => m.Id == id && m.Period == EReportPeriod.Mensal).Categories;
        var monthly = Monthly(1);
        // Ana collects 20 in January and 9 in February. The fourth row's 4 belongs to client 9, so
        // it falls under neither Ana nor Bia.
        Assert.Equal(new Dictionary<string, double> { ["2025-01-01"] = 20, ["2025-02-01"] = 9 }, monthly["Ana"]);
        Assert.Equal(new Dictionary<string, double> { ["2025-01-01"] = 5 }, monthly["Bia"]);
        // The filter Data > 2025-01-15 drops Ana's January row but keeps Bia's row dated
        // 2025-01-20.
        Assert.Equal(new Dictionary<string, double> { ["2025-02-01"] = 9 }, Monthly(2)["Ana"]);
        Assert.Equal(new Dictionary<string, double> { ["2025-01-01"] = 5 }, Monthly(2)["Bia"]);
        // A filter group with no items leaves the result the same as no filter.
        Assert.Equal(monthly["Ana"], Monthly(3)["Ana"]);
        if (doNotSendCubeRawData)
        {
            // With DoNotSendCubeRawData the rows are withheld, yet the measures above are still
            // computed.
            Assert.Null(response.Data);
        }
        else
        {
            Assert.Equal(new object?[] { 20.0, 5.0, 9.0, 4.0 }, response.Data!.Select(r => (object?)Convert.ToDouble(r["total"])));
            // The unmatched client 9 leaves the joined cliente null.
            Assert.Null(response.Data![3]["cliente"]);
        }
    }
}
