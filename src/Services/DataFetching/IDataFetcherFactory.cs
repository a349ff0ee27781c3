using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Factory para resolver o DataFetcher correto baseado no ConnectionType.
/// </summary>
public interface IDataFetcherFactory
{
    /// <summary>
    /// Obtém o fetcher apropriado para o tipo de conexão especificado.
    /// </summary>
    /// <param name="connectionType">Tipo de conexão</param>
    /// <returns>Fetcher correspondente, ou null se não existir fetcher para o tipo especificado</returns>
    IDataFetcher? GetFetcher(ConnectionType connectionType);
    
    /// <summary>
    /// Verifica se existe um fetcher para o tipo de conexão.
    /// </summary>
    bool HasFetcher(ConnectionType connectionType);
}
