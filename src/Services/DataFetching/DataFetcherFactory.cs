using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Escolhe, entre os IDataFetcher registrados, o que atende o tipo de conexão.
/// </summary>
public class DataFetcherFactory : IDataFetcherFactory
{
    private readonly IEnumerable<IDataFetcher> _fetchers;

    public DataFetcherFactory(IEnumerable<IDataFetcher> fetchers)
    {
        _fetchers = fetchers;
    }

    public IDataFetcher? GetFetcher(ConnectionType connectionType) =>
        _fetchers.FirstOrDefault(f => f.ConnectionType == connectionType);

    public bool HasFetcher(ConnectionType connectionType) => GetFetcher(connectionType) != null;
}
