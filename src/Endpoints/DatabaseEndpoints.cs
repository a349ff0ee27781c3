/*
 * Exposes database operations over HTTP through four POST routes under /api/database. Each handler
 * validates the JSON request, forwards it to the injected IDatabaseService, logs the outcome and
 * returns the service's response object. Every handler follows one pattern. A missing required
 * input yields 400 with Success false and a message. Otherwise the service result is returned as
 * 200 even when its Success is false, so callers must read the body flag. Any exception is logged
 * and becomes a 500 JSON body of the same response type, carrying the exception message.
 */
using MeasureApi.Models;
using MeasureApi.Services.Database;

namespace MeasureApi.Endpoints;

/// <summary>
/// Endpoints para operações de banco de dados.
/// </summary>
public static class DatabaseEndpoints
{
    public static void MapDatabaseEndpoints(this WebApplication app)
    {
        // All routes share the /api/database prefix, so /test-connection resolves to
        // /api/database/test-connection.
        var group = app.MapGroup("/api/database");

        // Each handler's request parameter is bound from the JSON body, while the service and
        // logger are resolved from dependency injection. The routes use POST, so the connection
        // settings travel in the body.
        group.MapPost("/test-connection", TestConnection);
            
        group.MapPost("/execute-paginated-query", ExecutePaginatedQuery);
            
        group.MapPost("/get-structure", GetStructure);
            
        group.MapPost("/get-table-columns", GetTableColumns);
    }

    private static async Task<IResult> TestConnection(
        DatabaseTestConnectionRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            // Settings is checked before anything dereferences it, since the log line below reads
            // Settings.DatabaseType.
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            logger.LogInformation("Testando conexão com banco de dados {DatabaseType}", request.Settings.DatabaseType);
            
            var response = await databaseService.TestConnectionAsync(request.Settings);

            // A service-level failure is only logged as a warning and does not change the HTTP
            // status.
            if (!response.Success)
            {
                logger.LogWarning("Falha ao testar conexão: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Conexão testada com sucesso");
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao testar conexão");
            // Unexpected exceptions still return the response type the client expects, with status
            // 500 and the exception text prefixed by the internal-error label.
            return Results.Json(new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }

    private static async Task<IResult> ExecutePaginatedQuery(
        DatabaseExecutePaginatedQueryRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            // IsNullOrEmpty rejects null and an empty string, but a whitespace-only query such as
            // "   " passes on to the service.
            if (string.IsNullOrEmpty(request.Query))
            {
                return Results.BadRequest(new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = "Query SQL não fornecida"
                });
            }

            // PageNumber and PageSize are forwarded without range checks, so zero or negative
            // values reach the service unchanged.
            logger.LogInformation("Executando query paginada - Página {PageNumber}, Tamanho {PageSize}", 
                request.PageNumber, request.PageSize);
            
            // QueryReplacements may be null and is passed through as the placeholder dictionary
            // for the query.
            var response = await databaseService.ExecutePaginatedQueryAsync(
                request.Settings, 
                request.Query, 
                request.QueryReplacements,
                request.PageNumber,
                request.PageSize);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao executar query paginada: {Error}", response.Error);
            }
            else
            {
                // On success the log records how many rows this page returned and the time the
                // service measured.
                logger.LogInformation("Query paginada executada com sucesso - {RowCount} linhas retornadas em {ExecutionTimeMs}ms", 
                    response.Rows.Count, response.ExecutionTimeMs);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao executar query paginada");
            return Results.Json(new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }

    private static async Task<IResult> GetStructure(
        DatabaseGetStructureRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseGetStructureResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            logger.LogInformation("Buscando estrutura do banco de dados {DatabaseType}", request.Settings.DatabaseType);
            
            // Structure is fetched with only the settings, and no schema or table filter is sent.
            var response = await databaseService.GetDatabaseStructureAsync(request.Settings);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao buscar estrutura: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Estrutura obtida com sucesso - {SchemaCount} schemas encontrados", 
                    response.Schemas.Count);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar estrutura");
            return Results.Json(new DatabaseGetStructureResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }

    private static async Task<IResult> GetTableColumns(
        DatabaseGetTableColumnsRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            // Both names are required: for example, SchemaName "public" with TableName "" returns
            // 400 before the service is called.
            if (string.IsNullOrEmpty(request.SchemaName) || string.IsNullOrEmpty(request.TableName))
            {
                return Results.BadRequest(new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = "SchemaName e TableName são obrigatórios"
                });
            }

            logger.LogInformation("Buscando colunas da tabela {SchemaName}.{TableName}", 
                request.SchemaName, request.TableName);
            
            // Schema and table are passed as separate arguments rather than joined, so the dotted
            // form appears only in the log.
            var response = await databaseService.GetTableColumnsAsync(
                request.Settings, 
                request.SchemaName, 
                request.TableName);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao buscar colunas: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Colunas obtidas com sucesso - {ColumnCount} colunas encontradas", 
                    response.Columns.Count);
            }

            // As with the other handlers, a column lookup that fails inside the service still
            // returns 200.
            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar colunas");
            return Results.Json(new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}"
            }, statusCode: 500);
        }
    }
}
