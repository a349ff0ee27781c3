/*
 * Exposes cube processing, batch processing, sending cube data, and distinct filter-value lookup
 * as POST routes under one route group, plus a GET health check. Each handler takes the bound
 * request body and injected services, logs the call, hands the whole request to one service
 * method, and returns that method's response object. A service-reported failure (Success false)
 * still returns HTTP 200 and is only logged as a warning. Only an exception that escapes the
 * service becomes HTTP 500, with the exception message prefixed by "Erro interno:".
 */
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.SendData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MeasureApi.Endpoints;

public static class CubeProcessorEndpoints
{
    /// <summary>
    /// Shared by every route in the group, including the health check, so a long batch or send is
    /// cut off after five minutes.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);
    
    public static void MapCubeProcessorEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/cubeprocessor");
        // A group-level convention, so it covers all five routes. As with any ASP.NET Core request
        // timeout, it only takes effect when the request-timeouts middleware is in the pipeline.
        group.WithRequestTimeout(RequestTimeout);
        
        group.MapPost("/process", ProcessCube);
        group.MapPost("/process-batch", ProcessCubeBatch);
        group.MapPost("/send", SendCubesData);
        group.MapPost("/get-distinct-filter-values", GetDistinctFilterValues);
        group.MapGet("/health", Health);
    }
    
    private static async Task<IResult> ProcessCube(
        CubeProcessRequest request,
        ICubeProcessorService cubeProcessorService,
        ILogger<Program> logger)
    {
        try
        {
            // Cube is read with ?. here and in the catch block, so a request without a cube logs a
            // null id instead of throwing before the service runs.
            logger.LogInformation("Processando cubo {CubeId} - {CubeName}", request.Cube?.Id, request.Cube?.Name);
            
            var result = await cubeProcessorService.ProcessCubeAsync(request);
            
            if (!result.Success)
            {
                logger.LogWarning("Erro ao processar cubo {CubeId}: {Error}", request.Cube?.Id, result.Error);
            }
            
            // Returned as 200 whether or not the service succeeded, so callers must check Success
            // and Error in the body.
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao processar cubo {CubeId}", request.Cube?.Id);
            // Keeps the single-cube response shape and echoes the cube id, so clients can parse
            // success and failure the same way.
            return Results.Json(new CubeProcessResponse 
            { 
                CubeId = request.Cube?.Id, 
                Success = false, 
                Error = $"Erro interno: {ex.Message}" 
            }, statusCode: 500);
        }
    }
    
    private static async Task<IResult> ProcessCubeBatch(
        List<CubeProcessRequest> requests,
        ICubeProcessorService cubeProcessorService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation("Processando lote de {Count} cubos", requests.Count);
            
            var results = await cubeProcessorService.ProcessCubeBatchAsync(requests);
            
            return Results.Ok(results);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao processar lote de cubos");
            // Unlike the other handlers, the batch error is an anonymous object with only an
            // "error" property, not the shape of a list of results.
            return Results.Json(new { error = $"Erro interno: {ex.Message}" }, statusCode: 500);
        }
    }
    
    private static async Task<IResult> SendCubesData(
        SendCubeDataRequest request,
        ISendDataService sendDataService,
        ILogger<Program> logger)
    {
        try
        {
            // Cubes has a default of an empty list, but JSON can still set it to null, so a
            // missing count is logged as 0.
            logger.LogInformation("Iniciando envio de {Count} cubos", request.Cubes?.Count ?? 0);
            
            var result = await sendDataService.SendCubesDataAsync(request);
            
            if (!result.Success)
            {
                logger.LogWarning("Erro no envio de cubos: {Error}", result.Error);
            }
            else
            {
                // Example: three results with two successes logs "2/3". A null Results logs "0/0".
                logger.LogInformation(
                    "Envio concluído: {SuccessCount}/{TotalCount} cubos enviados com sucesso em {Time}ms",
                    result.Results?.Count(r => r.Success) ?? 0,
                    result.Results?.Count ?? 0,
                    result.TotalTimeMs);
            }
            
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao enviar cubos");
            return Results.Json(new SendCubeDataResponse 
            { 
                Success = false, 
                Error = "Erro interno: " + ex.Message
            }, statusCode: 500);
        }
    }
    
    private static async Task<IResult> GetDistinctFilterValues(
        GetDistinctFilterValuesRequest request,
        IDistinctFilterValuesService distinctFilterValuesService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation("Buscando valores distintos - Cubo: {CubeId}, ValueField: {ValueField}, LabelField: {LabelField}", 
                request.Cube?.Id, request.ValueField, request.LabelField);
            
            var result = await distinctFilterValuesService.GetDistinctFilterValuesAsync(request);
            
            if (!result.Success)
            {
                logger.LogWarning("Erro ao buscar valores distintos: {Error}", result.Error);
            }
            else
            {
                // Data may be null even on success, so the logged count falls back to 0.
                logger.LogInformation("Valores distintos obtidos: {Count} valores em {Time}ms", 
                    result.Data?.Count ?? 0, result.ExecutionTimeMs);
            }
            
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar valores distintos");
            return Results.Json(new GetDistinctFilterValuesResponse 
            { 
                Success = false, 
                Error = "Erro interno: " + ex.Message
            }, statusCode: 500);
        }
    }
    
    private static IResult Health()
    {
        // Reports only that the process answers. It calls no service, and the timestamp is in UTC.
        return Results.Ok(new { status = "healthy", timestamp = DateTime.UtcNow });
    }
}
