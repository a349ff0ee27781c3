using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Interface para processamento de medidas de um cubo.
/// </summary>
public interface IMeasureProcessor
{
    /// <summary>
    /// Processa todas as medidas configuradas para um cubo.
    /// </summary>
    Task<MeasureProcessResult> ProcessMeasuresAsync(
        List<CustomVariableDto> measures,
        List<Dictionary<string, object?>> data,
        EWeekStartDay? weekStartDay = null,
        bool getMeasurePreviewData = false);
    
    /// <summary>
    /// Processa uma única medida e retorna o valor agregado.
    /// </summary>
    Task<MeasureResult> ProcessSingleMeasureAsync(
        CustomVariableDto measure,
        List<Dictionary<string, object?>> data,
        EWeekStartDay? weekStartDay = null);
}
