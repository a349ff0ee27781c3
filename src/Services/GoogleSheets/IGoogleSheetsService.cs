/*
 * Reads a sheet's data by spreadsheet ID and sheet name, optionally from a start cell, using the
 * supplied tokens.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.GoogleSheets;

public interface IGoogleSheetsService
{
    Task<GoogleSheetsReadResult> GetSheetDataAsync(
        string spreadsheetId, 
        string sheetName, 
        string? startCell, 
        GoogleSheetsTokens tokens,
        bool forceRefresh = false,
        string? dbPath = null);
}
