/*
 * Contract to start a named pipe server asynchronously and to stop it.
 */
namespace MeasureApi.Services;

public interface INamedPipeService
{
    Task StartServer();
    void StopServer();
}
