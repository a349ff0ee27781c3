namespace MeasureApi.Models;

/// <summary>
/// Tipos de bancos de dados suportados
/// </summary>
public enum DatabaseType
{
    /// <summary>
    /// PostgreSQL
    /// </summary>
    PostgreSQL = 0,
    
    /// <summary>
    /// MySQL / MariaDB
    /// </summary>
    MySQL = 1,
    
    /// <summary>
    /// Microsoft SQL Server
    /// </summary>
    SQLServer = 2,
    
    /// <summary>
    /// Oracle Database
    /// </summary>
    OracleDB = 3,
    
    /// <summary>
    /// ODBC
    /// </summary>
    Odbc = 4,
    
    /// <summary>
    /// Firebird
    /// </summary>
    Firebird = 5,
    
    /// <summary>
    /// SAP HANA
    /// </summary>
    SAPHANA = 6
}
