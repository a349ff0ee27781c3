using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Resultado do processamento de dados para medidas
/// </summary>
public class MeasureProcessResult
{
    /// <summary>
    /// Dados processados
    /// </summary>
    public List<MeasureDataDto> Data { get; set; } = new();

    /// <summary>
    /// Avisos encontrados durante o processamento
    /// </summary>
    public List<ProcessingWarningDto> Warnings { get; set; } = new();
}

/// <summary>
/// Resultado do processamento de uma linha de medida
/// </summary>
public class MeasureResult
{
    /// <summary>
    /// Id and Name identify the measure; Value holds the computed result, which may be null.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public object? Value { get; set; }
    public List<string> Warnings { get; set; } = new();
}
