using MeasureApi.Models;

namespace MeasureApi.Services.LocalFile;

public interface ILocalFileService
{
    /// <summary>
    /// fileType is a string, not the FileType enum. Only filePath and fileType are required.
    /// </summary>
    Task<LocalFileReadResult> ReadFileAsync(
        string filePath, 
        string fileType, 
        string? sheetId = null, 
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null,
        string? startingCell = null);
    
    /// <summary>
    /// Lista as abas/sheets disponíveis em um arquivo Excel.
    /// </summary>
    Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath, string fileType);

    /// <summary>
    /// Busca os dados de uma página específica de uma aba do arquivo.
    /// </summary>
    Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(
        string filePath, 
        string fileType, 
        int sheetIndex, 
        int pageNumber, 
        int pageSize,
        string? startingCell = null);
}
