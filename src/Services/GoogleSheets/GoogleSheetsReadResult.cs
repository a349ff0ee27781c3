namespace MeasureApi.Services.GoogleSheets;

/// <summary>
/// Resultado da leitura de uma aba do Google Sheets. Cada linha de Rows está alinhada por posição
/// com Fields; células vazias são null.
/// </summary>
public class GoogleSheetsReadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object>> Rows { get; set; } = new();

    /// <summary>
    /// Indica se os dados vieram do cache do serviço
    /// </summary>
    public bool FromCache { get; set; }
}
