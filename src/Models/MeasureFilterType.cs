namespace MeasureApi.Models;

/// <summary>
/// Enum for filter types supported in the API.
/// </summary>
public enum MeasureFilterType
{
    /// <summary>
    /// Values are implicit, from 0 in declaration order, so inserting a member shifts later
    /// numbers.
    /// </summary>
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    In,
    NotIn
}
