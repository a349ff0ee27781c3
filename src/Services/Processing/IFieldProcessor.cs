using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Interface para processamento de campos de um cubo.
/// </summary>
public interface IFieldProcessor
{
    /// <summary>
    /// Processa os campos de uma linha de dados.
    /// </summary>
    RowProcessResult ProcessRow(
        Dictionary<string, object?> row, 
        List<CubeFieldDto> fields, 
        int rowIndex);
    
    /// <summary>
    /// Processa os campos de múltiplas linhas.
    /// </summary>
    RowsProcessResult ProcessRows(
        List<Dictionary<string, object?>> rows, 
        List<CubeFieldDto> fields);
}
