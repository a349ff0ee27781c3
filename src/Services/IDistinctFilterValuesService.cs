/*
 * Contract returning the distinct values available for a filter request.
 */
using MeasureApi.Models;

namespace MeasureApi.Services;

public interface IDistinctFilterValuesService
{
    Task<GetDistinctFilterValuesResponse> GetDistinctFilterValuesAsync(GetDistinctFilterValuesRequest request);
}
