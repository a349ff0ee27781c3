using MeasureApi.Models;

namespace MeasureApi.Services.SendData;

/// <summary>
/// Interface para o serviço que processa cubos e envia seus dados para a plataforma
/// </summary>
public interface ISendDataService
{
    Task<SendCubeDataResponse> SendCubesDataAsync(SendCubeDataRequest request);
}
