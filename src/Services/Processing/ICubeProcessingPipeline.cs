using MeasureApi.Models;
using MeasureApi.Services.DataFetching;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Interface para processamento completo do cubo.
/// </summary>
public interface ICubeProcessingPipeline
{
    /// <summary>
    /// Processa os dados extraídos aplicando todas as etapas:
    /// 
    /// 1. Processamento de campos (FieldProcessor)
    /// 2. Processamento de medidas (MeasureProcessor)
    /// 3. Aplicação de filtros (FilterProcessor)
    /// 4. Agrupamento temporal (PageDateAggregationService)
    /// 5. Processamento de relacionamentos
    /// 6. Paginação (PaginationProcessor)
    /// </summary>
    Task<CubeProcessResponse> ProcessAsync(
        CubeProcessRequest request,
        DataFetchResult fetchResult,
        Dictionary<int, List<Dictionary<string, object>>>? relatedCubesData = null,
        CancellationToken cancellationToken = default);
}
