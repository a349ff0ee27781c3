namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Resultado da extração de dados de uma fonte (banco, API, planilha, arquivo local ou webhook).
/// Rows guarda os valores por posição, alinhados com Fields pelo índice.
/// </summary>
public class DataFetchResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();

    /// <summary>
    /// Tempo gasto para obter os dados, em milissegundos
    /// </summary>
    public double TimeToGetData { get; set; }

    /// <summary>
    /// Indica se o resultado veio do cache
    /// </summary>
    public bool FromCache { get; set; }

    public static DataFetchResult Fail(string error) => new() { Success = false, Error = error };
}
