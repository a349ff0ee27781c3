namespace MeasureApi.Models;

/// <summary>
/// DTO que representa um aviso encontrado durante o processamento dos dados,
/// para exibição no modal de erros/avisos do frontend.
/// </summary>
public class ProcessingWarningDto
{
    /// <summary>
    /// Tipo do aviso/erro encontrado durante o processamento.
    /// </summary>
    public ProcessingWarningType WarningType { get; set; }
    
    /// <summary>
    /// Índice zero-based da linha de dados onde o problema ocorreu, quando aplicável.
    /// </summary>
    public int? ItemIndex { get; set; }
    
    /// <summary>
    /// Nome do measure afetado (ou UNKNOWN para erros globais).
    /// </summary>
    public string MeasureName { get; set; } = string.Empty;
    
    /// <summary>
    /// Detalhes adicionais do erro ou aviso.
    /// </summary>
    public string Details { get; set; } = string.Empty;
}
