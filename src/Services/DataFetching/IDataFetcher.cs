using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Interface para serviços de extração de dados.
/// Cada tipo de conexão (Database, API, GoogleSheets, LocalFile) implementa esta interface.
/// </summary>
public interface IDataFetcher
{
    /// <summary>
    /// Tipo de conexão que este fetcher suporta.
    /// </summary>
    ConnectionType ConnectionType { get; }
    
    /// <summary>
    /// Executa a extração de dados baseado na requisição.
    /// </summary>
    /// <param name="request">Requisição de processamento do cubo</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    /// <returns>Resultado da extração com os dados ou erro</returns>
    Task<DataFetchResult> FetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default);
}
