/*
 * Routes local spreadsheet requests to a CSV reader or an Excel reader based on a case-insensitive
 * file type of csv, xlsx or xls, and turns any other type into a failed result carrying the type
 * name. Reading whole files, listing sheets and fetching one page each follow this dispatch.
 * Listing and paging first check that the path is non-empty and exists on disk, while full reads
 * do no such check here. Paged results get their duplicate header names suffixed before they are
 * returned.
 */
using Microsoft.AspNetCore.Mvc;
using MeasureApi.Services.LocalFile;
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.Processing;

namespace MeasureApi.Services.LocalFile;

public class LocalFileService : ILocalFileService
{
    private readonly CsvFileService _csvFileService;
    private readonly ExcelFileServiceOptimized _excelFileService;
    private readonly ILogger<LocalFileService> _logger;

    public LocalFileService(
        CsvFileService csvFileService,
        ExcelFileServiceOptimized excelFileService,
        ILogger<LocalFileService> logger)
    {
        _csvFileService = csvFileService;
        _excelFileService = excelFileService;
        _logger = logger;
    }

    /// <summary>
    /// Only the Excel reader receives sheetId and startingCell; the CSV reader gets just the path,
    /// the field type map and the row limit.
    /// </summary>
    public async Task<LocalFileReadResult> ReadFileAsync(
        string filePath,
        string fileType,
        string? sheetId = null,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null,
        string? startingCell = null)
    {
        _logger.LogInformation(
            "Lendo arquivo local: {FilePath}, Tipo: {FileType}",
            filePath,
            fileType);

        return fileType.ToLower() switch
        {
            "csv" => await _csvFileService.ReadCsvAsync(filePath, fieldValueTypes, limitDataCount),
            "xlsx" or "xls" => await _excelFileService.ReadExcelAsync(filePath, sheetId, fieldValueTypes, limitDataCount, startingCell),
            _ => new LocalFileReadResult
            {
                Success = false,
                Error = $"Tipo de arquivo não suportado: {fileType}"
            }
        };
    }

    public async Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath, string fileType)
    {
        _logger.LogInformation(
            "Listando abas do arquivo: {FilePath}, Tipo: {FileType}",
            filePath, fileType);

        if (string.IsNullOrEmpty(filePath))
        {
            return new LocalFileListSheetsResponse
            {
                Success = false,
                Error = "Caminho do arquivo não fornecido"
            };
        }

        if (!System.IO.File.Exists(filePath))
        {
            return new LocalFileListSheetsResponse
            {
                Success = false,
                Error = $"Arquivo não encontrado: {filePath}"
            };
        }

        // A CSV file is reported as exactly one sheet with id "0" and name "Sheet1" without being
        // read, so callers can handle both formats through the same sheet list.
        return fileType.ToLower() switch
        {
            "csv" => new LocalFileListSheetsResponse
            {
                Success = true,
                Sheets = new List<SheetInfo>
                {
                    new SheetInfo { SheetId = "0", Name = "Sheet1" }
                }
            },
            "xlsx" or "xls" => await _excelFileService.ListSheetsAsync(filePath),
            _ => new LocalFileListSheetsResponse
            {
                Success = false,
                Error = $"Tipo de arquivo não suportado: {fileType}"
            }
        };
    }

    public async Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(
        string filePath,
        string fileType,
        int sheetIndex,
        int pageNumber,
        int pageSize,
        string? startingCell = null)
    {
        _logger.LogInformation(
            "Buscando página do arquivo: {FilePath}, Tipo: {FileType}, Sheet: {SheetIndex}, Página: {PageNumber}, Tamanho: {PageSize}",
            filePath, fileType, sheetIndex, pageNumber, pageSize);

        if (string.IsNullOrEmpty(filePath))
        {
            return new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = "Caminho do arquivo não fornecido"
            };
        }

        if (!System.IO.File.Exists(filePath))
        {
            return new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = $"Arquivo não encontrado: {filePath}"
            };
        }

        LocalFileGetSheetPageResponse response;
        switch (fileType.ToLower())
        {
            case "csv":
                // The CSV pager takes no sheet index or starting cell, so both are ignored for CSV
                // files.
                response = await _csvFileService.GetPageAsync(filePath, pageNumber, pageSize);
                break;
            case "xlsx" or "xls":
                response = await  _excelFileService.GetSheetPageAsync(filePath, sheetIndex, pageNumber, pageSize, startingCell);
                break;
            default:
                response = new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = $"Tipo de arquivo não suportado: {fileType}"
                };
                break;
        }
        
        // Adiciona sufixo _index em cáso de colunas duplicadas
        for (int i = 0; i < response.Headers.Count; i++)
        {
            var header = response.Headers[i];
            
            // Matches are counted in the list while it is being renamed, so only the earlier
            // members of a duplicate group get the suffix. With headers A, B, A, index 0 sees two
            // A's and becomes A_0, after which index 2 sees a single A and stays A. The suffix is
            // the column position, not a running count.
            if (response.Headers.Count(h => h == header) > 1)
            {
                response.Headers[i] = $"{header}_{i}";
            }
        }

        // Returns the reader's own response object, with its Headers list changed in place.
        return response;
    }
}
