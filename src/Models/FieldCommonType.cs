namespace MeasureApi.Models;

/// <summary>
/// Tipo comum do campo: relacionado, calculado ou mapeado.
/// </summary>
public enum FieldCommonType
{
    /// <summary>
    /// Campo calculado (0)
    /// </summary>
    CalculatedField = 0,
    
    /// <summary>
    /// Campo mapeado (1)
    /// </summary>
    MappedField = 1,
    
    /// <summary>
    /// Campo relacionado (2)
    /// </summary>
    RelationshipField = 2
}
