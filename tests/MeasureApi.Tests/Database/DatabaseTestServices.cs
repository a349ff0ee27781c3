namespace MeasureApi.Tests.Database;

/// <summary>
/// The engines as Program.cs registers them, for the rule tests and the schema fixture, which need
/// an engine without going through HTTP.
/// </summary>
internal static class DatabaseTestServices
{
    public static readonly IServiceProvider Provider = new MeasureApiFactory().Services;
}
