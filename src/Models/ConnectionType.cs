namespace MeasureApi.Models;

/// <summary>
/// Tipo de conexão do cubo
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// Conexão com banco de dados (PostgreSQL, MySQL, SQL Server, Oracle)
    /// </summary>
    Database = 0,
    
    /// <summary>
    /// Conexão com API REST externa
    /// </summary>
    API = 1,
    
    /// <summary>
    /// Conexão com Google Sheets
    /// </summary>
    GoogleSheet = 2,
    
    /// <summary>
    /// Conexão com arquivo local (CSV, Excel)
    /// </summary>
    LocalFile = 3,
    
    /// <summary>
    /// Conexão Webhook (dados enviados com anterioridade ao processamento)
    /// </summary>
    Webhook = 4
}
