using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace MeasureApi.Services.Database;

/// <summary>
/// Monta DatabaseErrorDetails a partir dos campos de erro de cada provedor: mensagem, código,
/// posição (como linha e coluna da query) e dica.
/// </summary>
public static class DatabaseErrorExtractor
{
    /// <summary>
    /// Erro do servidor PostgreSQL: SQLSTATE, posição (1 = primeiro caractere da query) e dica.
    /// </summary>
    public static DatabaseErrorDetails ExtractPostgresError(PostgresException ex, string? originalQuery, string? modifiedQuery)
    {
        var (line, column) = LineAndColumn(modifiedQuery ?? originalQuery, ex.Position);
        return Build($"Erro PostgreSQL {ex.SqlState}: {ex.MessageText}", ex.MessageText,
            int.TryParse(ex.SqlState, out var code) ? code : null, line, column, ex.Hint);
    }

    /// <summary>
    /// Erro do Npgsql que não veio do servidor (rede, protocolo, tempo esgotado).
    /// </summary>
    public static DatabaseErrorDetails ExtractPostgresError(NpgsqlException ex, string? originalQuery, string? modifiedQuery)
    {
        var details = Build($"Erro de comunicação com o PostgreSQL: {ex.Message}", ex.Message, null, null, null,
            "Verifique host, porta, usuário, senha e se o servidor PostgreSQL está acessível.");
        details.ErrorType = "ConnectionError";
        return details;
    }

    /// <summary>
    /// Erro do MySQL/MariaDB: número do erro e a linha de "... near '...' at line N"; a coluna é
    /// onde o trecho citado começa nessa linha da query.
    /// </summary>
    public static DatabaseErrorDetails ExtractMySqlError(MySqlException ex, string? originalQuery, string? modifiedQuery)
    {
        int? line = null, column = null;
        var match = Regex.Match(ex.Message, @"near '(?<near>.*)' at line (?<line>\d+)", RegexOptions.Singleline);
        if (match.Success)
        {
            line = int.Parse(match.Groups["line"].Value);
            var queryLines = (modifiedQuery ?? originalQuery ?? string.Empty).Split('\n');
            var near = match.Groups["near"].Value.Split('\n')[0];
            if (near.Length > 0 && line <= queryLines.Length)
            {
                int index = queryLines[line.Value - 1].IndexOf(near, StringComparison.Ordinal);
                column = index >= 0 ? index + 1 : null;
            }
        }
        return Build($"Erro MySQL {ex.Number}: {ex.Message}", ex.Message, ex.Number, line, column, null);
    }

    /// <summary>
    /// Erro do SQL Server: número e linha do lote (o SQL Server não informa a coluna).
    /// </summary>
    public static DatabaseErrorDetails ExtractSqlServerError(SqlException ex, string? originalQuery, string? modifiedQuery)
    {
        return Build($"Erro SQL Server {ex.Number}: {ex.Message}", ex.Message, ex.Number,
            ex.LineNumber > 0 ? ex.LineNumber : null, null, null);
    }

    /// <summary>
    /// Erro do Oracle: número ORA e a posição do erro de parse. Erros de login e de rede
    /// (ORA-01017, ORA-12150 a ORA-12999, ORA-50000 em diante) retornam null: a engine responde com
    /// a própria mensagem de conexão.
    /// </summary>
    public static DatabaseErrorDetails? ExtractOracleError(OracleException ex, string? originalQuery, string? modifiedQuery)
    {
        if (ex.Number == 1017 || ex.Number is >= 12150 and <= 12999 || ex.Number >= 50000)
            return null;

        int offset = ex.Errors.Count > 0 ? ex.Errors[0].ParseErrorOffset : 0;
        var (line, column) = LineAndColumn(modifiedQuery ?? originalQuery, offset > 0 ? offset + 1 : 0);
        return Build($"Erro Oracle: {ex.Message}", ex.Message, ex.Number, line, column, null);
    }

    private static DatabaseErrorDetails Build(string message, string originalMessage, int? code, int? line, int? column, string? hint)
    {
        var where = line == null ? "" : column == null ? $" (linha {line})" : $" (linha {line}, coluna {column})";
        return new DatabaseErrorDetails
        {
            Message = message + where,
            OriginalMessage = originalMessage,
            ErrorCode = code,
            LineNumber = line,
            ColumnNumber = column,
            Suggestion = hint
        };
    }

    /// <summary>
    /// Linha e coluna (a partir de 1) da posição 1-based na query; (null, null) fora da query.
    /// </summary>
    private static (int? line, int? column) LineAndColumn(string? query, int position)
    {
        if (string.IsNullOrEmpty(query) || position < 1 || position > query.Length + 1)
            return (null, null);

        var before = query[..(position - 1)];
        return (before.Count(c => c == '\n') + 1, position - 1 - before.LastIndexOf('\n'));
    }
}
