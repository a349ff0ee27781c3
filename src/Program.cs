/*
 * Configures and starts a local HTTP service. It reads an optional port argument, binds Kestrel to
 * loopback and sets the JSON serialization rules. It registers the processing, database, file,
 * sheet, API and webhook services in dependency injection, then builds the middleware pipeline and
 * maps the endpoints. Each request passes through body buffering, CORS limited to loopback or
 * "null" origins, and request timeouts. A global exception handler turns JSON binding failures
 * into 400 responses that carry the raw body, and other errors into 500 responses. A named pipe
 * server is started on a background task before the host blocks in app.Run.
 */
using MeasureApi.Services;
using MeasureApi.Services.Api;
using MeasureApi.Services.TelviRixWebhook;
using MeasureApi.Services.Database;
using MeasureApi.Services.Database.Engines;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.GoogleSheets;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.Processing;
using MeasureApi.Services.SendData;
using MeasureApi.Services.BlobUpload;

using MeasureApi.Services.RateLimiting;


namespace MeasureApi;

public class Program
{
    static void Main(string[] args)
    {
        // Força o uso do SqlClient puro (Managed) no Windows
        // Isso evita o uso do SNI.dll que estava causando conflito no Electron
        AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.UseManagedNetworkingOnWindows", true);

        var builder = WebApplication.CreateBuilder(args);

        // Configurar porta
        var port = 5299;
        // Only the first argument beginning with "--port=" is used: "--port=8080" sets 8080, while
        // "--port=abc" fails TryParse and leaves the default 5299.
        var portArg = args.FirstOrDefault(a => a.StartsWith("--port="));
        if (portArg != null && int.TryParse(portArg.Replace("--port=", ""), out var customPort))
        {
            port = customPort;
        }

        builder.WebHost.ConfigureKestrel(options =>
        {
            // ListenLocalhost binds only the loopback interfaces, so the port cannot be reached
            // from other machines.
            options.ListenLocalhost(port);
        });

        // Configurar timeout para requisições longas
        builder.Services.AddRequestTimeouts();

        // Configurar JSON para ignorar propriedades nulas
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
        {
            // Properties are written in camelCase and nulls are omitted. Enums are serialized as
            // camelCase strings, nullable reference annotations are not enforced when reading, and
            // reference cycles are written as null instead of throwing.
            options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
            options.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase));
            options.SerializerOptions.RespectNullableAnnotations = false;
            options.SerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
        });

        // Transient registrations give each resolution a new instance. The services registered as
        // singletons below (cache, rate limiter, webhook storage, pre-request auth, blob upload,
        // send data) share one instance, and any state it holds, across all requests.
        builder.Services.AddTransient<ICubeProcessorService, CubeProcessorService>();
        builder.Services.AddTransient<INamedPipeService, NamedPipeService>();
        builder.Services.AddTransient<IDistinctFilterValuesService, DistinctFilterValuesService>();
        builder.Services.AddTransient<ILocalFileService, LocalFileService>();
        builder.Services.AddTransient<CsvFileService>();
        builder.Services.AddTransient<ExcelFileServiceOptimized>();
        builder.Services.AddTransient<IGoogleSheetsService, GoogleSheetsService>();

        builder.Services.AddTransient<IDatabaseService, DatabaseService>();
        // The engines are registered by concrete type, so consumers resolve a specific engine
        // class rather than an interface.
        builder.Services.AddTransient<SqlServerDatabaseEngine>();
        builder.Services.AddTransient<PostgresDatabaseEngine>();
        builder.Services.AddTransient<MySqlDatabaseEngine>();
        builder.Services.AddTransient<OracleDatabaseEngine>();
        builder.Services.AddTransient<OdbcDatabaseEngine>();
        builder.Services.AddTransient<FirebirdDatabaseEngine>();
        builder.Services.AddTransient<SapHanaDatabaseEngine>();
        builder.Services.AddTransient<IFieldProcessor, FieldProcessor>();
        builder.Services.AddTransient<IMeasureProcessor, MeasureProcessor>();
        builder.Services.AddTransient<IRelationshipJoiner, RelationshipJoiner>();
        builder.Services.AddTransient<ICubeProcessingPipeline, CubeProcessingPipeline>();

        // Register Cache Service
        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<ICacheService, CacheService>();

        // Register Rate Limiter
        builder.Services.AddSingleton<IRateLimiter, RateLimiterService>();

        // Register Data Fetchers (order matters for fallback chain)
        builder.Services.AddTransient<IDataFetcher, LocalFileDataFetcher>();
        // With several IDataFetcher implementations registered, injecting
        // IEnumerable<IDataFetcher> yields them in registration order, from local file first to
        // webhook last. Resolving a single IDataFetcher returns the last one registered.
        builder.Services.AddTransient<IDataFetcher, DatabaseDataFetcher>();
        builder.Services.AddTransient<IDataFetcher, ApiDataFetcher>();
        builder.Services.AddTransient<IDataFetcher, GoogleSheetsDataFetcher>();
        // Webhook storage is a singleton, so anything it stores outlives each transient
        // WebhookDataFetcher.
        builder.Services.AddSingleton<ITelviRixWebhookStorageService, TelviRixWebhookStorageServiceAdapter>();
        builder.Services.AddTransient<IDataFetcher, WebhookDataFetcher>();
        builder.Services.AddTransient<IDataFetcherFactory, DataFetcherFactory>();

        // The named client allows five minutes per request and transparently decompresses any
        // supported content encoding in responses.
        builder.Services.AddHttpClient("ApiClient", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        });
        builder.Services.AddTransient<IApiService, ApiService>();
        builder.Services.AddSingleton<IPreRequestAuthService, PreRequestAuthService>();
        builder.Services.AddSingleton<IBlobUploadService, BlobUploadService>();

        builder.Services.AddSingleton<ISendDataService, SendDataService>();

        // Register CORS policy for Electron (file:// protocol sends Origin: null)
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("ElectronPolicy", policy =>
            {
                // Every incoming Origin header is checked by IsAllowedOrigin below; any method and
                // header is then allowed.
                policy.SetIsOriginAllowed(IsAllowedOrigin)
                      .AllowAnyMethod()
                      .AllowAnyHeader();
            });
        });

        var app = builder.Build();

        // IMPORTANTE: Habilitar buffering ANTES do UseExceptionHandler para capturar body em erros
        app.Use(async (context, next) =>
        {
            // Without this step the request stream stays forward-only after model binding consumes
            // it, so ReadRequestBodyAsync would find it non-seekable and return its placeholder
            // text.
            context.Request.EnableBuffering(); // Permite ler o body múltiplas vezes
            await next();
        });

        // Enable CORS
        app.UseCors("ElectronPolicy");

        // Middleware de timeout
        app.UseRequestTimeouts();

        // Middleware global para capturar erros e logar o payload
        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                var exceptionHandlerPathFeature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                var exception = exceptionHandlerPathFeature?.Error;

                context.Response.ContentType = "application/json";

                // This branch runs only when binding failed because System.Text.Json rejected the
                // body; the inner JsonException supplies the JSON path and message echoed back
                // with the trace identifier.
                if (exception is BadHttpRequestException { InnerException: System.Text.Json.JsonException jsonEx })
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;

                    // Captura o corpo da requisição para debug
                    var body = await ReadRequestBodyAsync(context);

                    await context.Response.WriteAsJsonAsync(new
                    {
                        status = 400,
                        title = "Erro ao ler o corpo da requisição",
                        detail = "O JSON enviado é inválido ou contém tipos incorretos.",
                        errorType = "INVALID_JSON",
                        path = jsonEx.Path,
                        message = jsonEx.Message,
                        trace = context.TraceIdentifier,
                        requestBody = body
                    });
                    return;
                }

                // Any other exception yields 500, and the full exception text is included only in
                // the Development environment.
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await context.Response.WriteAsJsonAsync(new
                {
                    status = 500,
                    title = "Erro interno no servidor",
                    detail = app.Environment.IsDevelopment() ? exception?.ToString() : "Ocorreu um erro inesperado. Tente novamente mais tarde.",
                    trace = context.TraceIdentifier
                });
            });
        });

        // Registrar endpoints
        MeasureApi.Endpoints.CubeProcessorEndpoints.MapCubeProcessorEndpoints(app);
        MeasureApi.Endpoints.DatabaseEndpoints.MapDatabaseEndpoints(app);
        MeasureApi.Endpoints.LocalFileEndpoints.MapLocalFileEndpoints(app);
        // Iniciar o Named Pipe Server em background
        var namedPipeService = app.Services.GetRequiredService<INamedPipeService>();
        // The returned task is discarded, so Main goes on to app.Run without waiting for the pipe
        // server.
        _ = Task.Run(() => namedPipeService.StartServer());

        // The bracketed tag line states the chosen port in a fixed key=value form, separate from
        // the human-readable line after it.
        Console.WriteLine($"[MEASURE-API-STARTED] port={port}");
        Console.WriteLine($"Measure API iniciada na porta {port}");
        Console.WriteLine("Named Pipe Server iniciado: branonor-measure-pipe");

        app.Run();
    }

    private static bool IsAllowedOrigin(string origin)
    {
        if (string.Equals(origin, "null", StringComparison.Ordinal))
        {
            return true;
        }
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    /// <summary>
    /// Returns the request body as text for error reporting. It returns a fixed message instead
    /// when the stream cannot seek or when reading throws.
    /// </summary>
    internal static async Task<string?> ReadRequestBodyAsync(HttpContext httpContext)
    {
        try
        {
            if (httpContext.Request.Body.CanSeek)
            {
                // The stream is rewound to 0 because binding has already read it to the end.
                httpContext.Request.Body.Position = 0;
                // leaveOpen keeps the request stream from being disposed along with the reader,
                // and bufferSize -1 selects the default buffer size.
                using var reader = new StreamReader(
                    httpContext.Request.Body,
                    System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize: -1,
                    leaveOpen: true);
                return await reader.ReadToEndAsync();
            }
            return "Body não disponível (stream não seekable)";
        }
        catch
        {
            return "Erro ao ler o body";
        }
    }
}
