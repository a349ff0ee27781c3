namespace MeasureApi.Models;

/// <summary>
/// Body is 0, so an unset token source defaults to Body.
/// </summary>
public enum PreRequestTokenSource
{
    /// <summary>Token vem do body da resposta JSON</summary>
    Body = 0,
    /// <summary>Token vem do header da resposta</summary>
    Header = 1
}
