using System.IO.Pipes;
using System.Text;
using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>
/// Serviço de comunicação via Named Pipe para receber requisições do Branonor
/// Bidirectional: Recebe requisições e envia respostas pelo mesmo pipe
/// </summary>
public class NamedPipeService : INamedPipeService
{
    private readonly ILogger<NamedPipeService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ICubeProcessorService _cubeProcessorService;
    /// <summary>
    /// Created anew on every StartServer call, so StopServer only cancels the loop that started
    /// most recently.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly string _pipeName;

    public NamedPipeService(
        ILogger<NamedPipeService> logger,
        IConfiguration configuration,
        ICubeProcessorService cubeProcessorService)
    {
        _logger = logger;
        _configuration = configuration;
        _cubeProcessorService = cubeProcessorService;

        // Nome do pipe configurável (padrão: branonor-measure-pipe)
        _pipeName = configuration.GetValue<string>("NamedPipe:PipeName") 
            ?? "branonor-measure-pipe";
    }

    /// <summary>
    /// Inicia o servidor de Named Pipe
    /// </summary>
    public async Task StartServer()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;

        _logger.LogInformation("Iniciando servidor Named Pipe: {PipeName}", _pipeName);

        while (!token.IsCancellationRequested)
        {
            // Declared outside the try so the finally can dispose an instance that was created but
            // never connected or handed off.
            NamedPipeServerStream? pipeServer = null;
            try
            {
                // Cria servidor de pipe para conexão bidirecional (leitura e escrita)
                pipeServer = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                _logger.LogInformation("Aguardando conexão no pipe {PipeName}...", _pipeName);

                // Cancellation while waiting throws OperationCanceledException, which ends the
                // loop through the catch below.
                await pipeServer.WaitForConnectionAsync(token);
                _logger.LogInformation("Cliente conectado ao pipe {PipeName}", _pipeName);

                // Processa requisição em task separada para não bloquear novas conexões
                var connectedPipe = pipeServer;
                // Clearing the local moves ownership to the handler task, so the finally block
                // does not dispose a pipe that is still in use.
                pipeServer = null;
                // Fire-and-forget: the loop goes straight back to create a new instance, which
                // MaxAllowedServerInstances allows. Faults inside the handler are logged and answered
                // there and never reach this loop.
                _ = Task.Run(async () => await HandleClientAsync(connectedPipe));
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Servidor Named Pipe cancelado");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro no servidor Named Pipe");
                // If cancellation happens during this delay, the delay throws out of the catch
                // block and ends StartServer with an exception rather than the clean break above.
                await Task.Delay(1000, token); // Evita loop infinito em caso de erro
            }
            finally
            {
                pipeServer?.Dispose();
            }
        }
    }

    /// <summary>
    /// Processa uma requisição do cliente e envia resposta pelo mesmo pipe
    /// Recebe o pipeServer como parâmetro para garantir que está no escopo correto
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipeServer)
    {
        // The reader and writer both wrap the same stream, and disposing either one also
        // disposes the pipe when this method leaves, after the catch has answered an error.
        using var reader = new StreamReader(pipeServer, Encoding.UTF8);
        using var writer = new StreamWriter(pipeServer, Encoding.UTF8) { AutoFlush = true };
        try
        {
            // Lê um valor JSON inteiro, sem esperar o fim do stream: o cliente pode manter o pipe
            // aberto à espera da resposta
            using var jsonReader = new Newtonsoft.Json.JsonTextReader(reader)
                { CloseInput = false, DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            var jsonRequest = await jsonReader.ReadAsync()
                ? (await Newtonsoft.Json.Linq.JToken.LoadAsync(jsonReader)).ToString(Newtonsoft.Json.Formatting.None)
                : null;

            // An empty request gets no reply. The client only sees the pipe disconnect.
            if (string.IsNullOrEmpty(jsonRequest))
            {
                _logger.LogWarning("Requisição vazia recebida via Named Pipe");
                return;
            }

            _logger.LogDebug("Requisição recebida: {Length} caracteres", jsonRequest.Length);

            // Desserializa a requisição
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<CubeProcessRequest>(jsonRequest);

            if (request == null)
            {
                _logger.LogWarning("Falha ao deserializar requisição");
                await writer.WriteLineAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "Falha ao deserializar requisição"
                }));
                return;
            }

            // Processa o cubo
            var response = await _cubeProcessorService.ProcessCubeAsync(request);

            // Envia a resposta
            var jsonResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response);
            await writer.WriteLineAsync(jsonResponse);

            _logger.LogInformation(
                "Resposta enviada via Named Pipe para cubo {CubeId}", 
                response.CubeId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao processar requisição do Named Pipe");
            try
            {
                // O cliente recebe o erro na linha de resposta, se ainda estiver conectado
                await writer.WriteLineAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new { success = false, error = ex.Message }));
            }
            catch { }
        }
        finally
        {
            try
            {
                // Disconnect can throw if the client has already gone away. Errors are swallowed
                // so the cleanup never hides the original failure.
                if (pipeServer.IsConnected)
                    pipeServer.Disconnect();
            }
            catch { }
        }
    }

    /// <summary>
    /// Para o servidor de forma limpa
    /// </summary>
    public void StopServer()
    {
        _logger.LogInformation("Parando servidor Named Pipe");
        _cancellationTokenSource?.Cancel();
    }
}
