/*
 * Exposes local file reading over HTTP through two POST routes under /api/localfile: one lists a
 * file's sheets, the other returns one page of a sheet. Both handlers require FilePath and
 * FileType and answer 400 with Success false when either is null or empty. Otherwise they return
 * the ILocalFileService response as 200 regardless of its Success flag. Any exception becomes a
 * logged 500 JSON body carrying the exception message.
 */
using MeasureApi.Models;
using MeasureApi.Services.LocalFile;

namespace MeasureApi.Endpoints;

/// <summary>
/// Endpoints para operações de arquivos locais (CSV, Excel).
/// </summary>
public static class LocalFileEndpoints
{
    public static void MapLocalFileEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/localfile");

        group.MapPost("/list-sheets", ListSheets);
            
        group.MapPost("/get-sheet-page", GetSheetPage);
    }

    private static async Task<IResult> ListSheets(
        LocalFileListSheetsRequest request,
        ILocalFileService localFileService,
        ILogger<Program> logger)
    {
        try
        {
            // FilePath is checked first, so a request missing both path and type reports only the
            // path error.
            if (string.IsNullOrEmpty(request.FilePath))
            {
                return Results.BadRequest(new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = "Caminho do arquivo não fornecido"
                });
            }

            if (string.IsNullOrEmpty(request.FileType))
            {
                return Results.BadRequest(new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = "Tipo de arquivo não fornecido"
                });
            }

            logger.LogInformation("Listando abas do arquivo: {FilePath}, Tipo: {FileType}", 
                request.FilePath, request.FileType);
            
            // FileType travels as the raw string from the request and is not parsed or validated
            // here.
            var response = await localFileService.ListSheetsAsync(request.FilePath, request.FileType);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao listar abas: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Abas listadas com sucesso - {Count} abas encontradas", 
                    response.Sheets.Count);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao listar abas");
            // The 500 body reuses the list-sheets response type, so clients parse errors and
            // results the same way.
            return Results.Json(new LocalFileListSheetsResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }

    private static async Task<IResult> GetSheetPage(
        LocalFileGetSheetPageRequest request,
        ILocalFileService localFileService,
        ILogger<Program> logger)
    {
        try
        {
            if (string.IsNullOrEmpty(request.FilePath))
            {
                return Results.BadRequest(new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = "Caminho do arquivo não fornecido"
                });
            }

            if (string.IsNullOrEmpty(request.FileType))
            {
                return Results.BadRequest(new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = "Tipo de arquivo não fornecido"
                });
            }

            // The structured log records every paging input, which helps trace which sheet and
            // page a failing call targeted.
            logger.LogInformation("Buscando página do arquivo: {FilePath}, Tipo: {FileType}, Sheet: {SheetIndex}, Página: {PageNumber}, Tamanho: {PageSize}", 
                request.FilePath, request.FileType, request.SheetIndex, request.PageNumber, request.PageSize);
            
            // SheetIndex, PageNumber and PageSize are forwarded unchecked, and startingCell is
            // always null here, so the service's default starting point applies.
            var response = await localFileService.GetSheetPageAsync(
                request.FilePath, 
                request.FileType, 
                request.SheetIndex, 
                request.PageNumber, 
                request.PageSize,
                null);

            // A failed read is logged as a warning but is still returned with status 200.
            if (!response.Success)
            {
                logger.LogWarning("Erro ao buscar página: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Página obtida com sucesso - {RowCount} linhas retornadas", 
                    response.Rows.Count);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar página");
            return Results.Json(new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }
}
