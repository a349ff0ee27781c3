/*
 * Contract for processing one cube request into a response, or a list of requests into a list of
 * responses.
 */
using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.GoogleSheets;
using MeasureApi.Services.LocalFile;

namespace MeasureApi.Services;

public interface ICubeProcessorService
{
    Task<CubeProcessResponse> ProcessCubeAsync(CubeProcessRequest request);
    Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(List<CubeProcessRequest> requests);
}
