/*
 * Converts the fetched positional rows into dictionaries keyed by field name, then passes them
 * through the field processor, then through an optional join with related cubes, and finally
 * through measure calculation. The order matters: the join sees rows that already hold processed
 * fields, and measures are computed over the joined rows. The three collaborators are injected and
 * no state is kept between calls.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Processamento de um cubo a partir dos dados extraídos: campos (e campos calculados), junção com
/// os cubos relacionados e medidas por período e categoria.
/// </summary>
public class CubeProcessingPipeline : ICubeProcessingPipeline
{
    private readonly IFieldProcessor _fieldProcessor;
    private readonly IMeasureProcessor _measureProcessor;
    private readonly IRelationshipJoiner _relationshipJoiner;

    public CubeProcessingPipeline(IFieldProcessor fieldProcessor, IMeasureProcessor measureProcessor, IRelationshipJoiner relationshipJoiner)
    {
        _fieldProcessor = fieldProcessor;
        _measureProcessor = measureProcessor;
        _relationshipJoiner = relationshipJoiner;
    }

    public async Task<CubeProcessResponse> ProcessAsync(
        CubeProcessRequest request,
        DataFetchResult fetchResult,
        Dictionary<int, List<Dictionary<string, object>>>? relatedCubesData = null,
        CancellationToken cancellationToken = default)
    {
        var rows = FieldNormalizer.ConvertRowsToDictionaries(fetchResult.Fields, fetchResult.Rows);
        var fields = request.Cube.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>();
        var processed = _fieldProcessor.ProcessRows(rows, fields);
        var data = processed.Rows;

        // The join and the relationship lookup run only when related cube data is present and
        // non-empty. Otherwise the processed rows go straight to the measures.
        if (relatedCubesData != null && relatedCubesData.Count > 0)
        {
            var relationships = _relationshipJoiner.ProcessRelationships(fields, request.CubesWithRelationship);
            data = _relationshipJoiner.JoinCubeData(data!, relatedCubesData, relationships)!;
        }

        // With no Options, preview data defaults to false.
        var measures = await _measureProcessor.ProcessMeasuresAsync(
            request.Cube.GeneralBusinessConnectorConfigCustomVariables ?? new List<CustomVariableDto>(),
            data,
            request.WeekStartDay,
            request.Options?.GetMeasurePreviewData ?? false);

        // Success is always true here, and exceptions from the collaborators propagate to the
        // caller. With DoNotSendCubeRawData set, Data is null, but the measures were still
        // computed from the full rows.
        return new CubeProcessResponse
        {
            CubeId = request.Cube.Id,
            Success = true,
            Data = request.Options?.DoNotSendCubeRawData == true ? null : data,
            MeasuresData = measures.Data,
            Warnings = measures.Warnings,
            FormulaErrors = processed.Errors,
            TimeToGetData = fetchResult.TimeToGetData,
            FromCache = fetchResult.FromCache
        };
    }
}
