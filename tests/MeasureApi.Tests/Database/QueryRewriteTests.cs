/*
 * Tests SQL rewriting without a database. The depth-zero checks and strips of DatabaseQueryHelpers
 * must ignore keywords inside parentheses, string literals, quoted identifiers and comments.
 * SplitCTEAndMainQuery and the escaping of catalog-query names are tested next. Each engine, taken
 * from the factory with the application's services, rewrites queries for a limit of 10, page 3 of
 * size 10 and a count. Then come the ODBC password quoting and the SQL Server numeric mapping.
 */
using System.Data.Odbc;
using MeasureApi.Models;
using MeasureApi.Services.Database;
using MeasureApi.Services.Database.Helpers;
using MeasureApi.Services.Database.Mappings;

namespace MeasureApi.Tests.Database;

/// <summary>
/// SQL rewriting: the helpers' depth-zero rules and each engine's limit, page (3 of 10) and count;
/// then the ODBC credentials and a type mapping.
/// </summary>
public class QueryRewriteTests
{
    /// <summary>
    /// Only the outer level counts: a LIMIT in a subquery, a string literal, a quoted identifier or
    /// a line comment gives false. An escaped quote and a parenthesis inside a block comment leave
    /// the depth unchanged, so the trailing "limit 5" gives true.
    /// </summary>
    [Theory]
    [InlineData("limit", "SELECT a FROM (SELECT a FROM t LIMIT 5) x", false)]
    [InlineData("limit", "SELECT 'LIMIT 5', \"limit\" FROM t -- LIMIT 5", false)]
    [InlineData("limit", "SELECT 'it''s (' FROM t /* ) */ limit 5", true)]
    [InlineData("orderby", "SELECT ROW_NUMBER() OVER (ORDER BY a) FROM t", false)]
    [InlineData("top", "SELECT top, b FROM t", false)]
    [InlineData("top", "SELECT DISTINCT TOP (5) a FROM t", true)]
    [InlineData("pair", "SELECT FIRST 5 a FROM t", false)]
    [InlineData("pair", "SELECT FIRST 5 SKIP 10 a FROM t", true)]
    [InlineData("unionall", "SELECT a FROM (SELECT a FROM t UNION ALL SELECT a FROM u) x", false)]
    public void Keywords_count_only_at_depth_zero(string check, string query, bool expected)
    {
        var found = check switch
        {
            "limit" => DatabaseQueryHelpers.HasLimitAtDepthZero(query),
            "orderby" => DatabaseQueryHelpers.HasOrderByAtDepthZero(query),
            "top" => DatabaseQueryHelpers.HasTopAtDepthZero(query),
            "pair" => DatabaseQueryHelpers.HasFirstSkipPairClause(query),
            _ => DatabaseQueryHelpers.HasUnionAllAtDepthZero(query)
        };
        Assert.Equal(expected, found);
    }

    /// <summary>
    /// Each case keeps the inner clause and removes the outer one. LIMIT 3 stays while "LIMIT 10,
    /// 20" goes, ORDER BY stays when OFFSET…FETCH goes, and DISTINCT survives the removal of TOP
    /// (10) PERCENT WITH TIES. ORDER BY inside OVER is kept while the outer ORDER BY is removed and
    /// the LIMIT after it stays.
    /// </summary>
    [Theory]
    [InlineData("limit", "SELECT a FROM (SELECT a FROM t LIMIT 3) x LIMIT 10, 20", "SELECT a FROM (SELECT a FROM t LIMIT 3) x")]
    [InlineData("offset", "SELECT a FROM t ORDER BY a OFFSET 10 ROWS FETCH NEXT 5 ROWS ONLY", "SELECT a FROM t ORDER BY a")]
    [InlineData("top", "SELECT DISTINCT TOP (10) PERCENT WITH TIES a FROM t", "SELECT DISTINCT a FROM t")]
    [InlineData("orderby", "SELECT a, SUM(b) OVER (ORDER BY a) FROM t ORDER BY a DESC LIMIT 5", "SELECT a, SUM(b) OVER (ORDER BY a) FROM t LIMIT 5")]
    public void Strip_removes_the_outer_clause_only(string clause, string query, string expected)
    {
        var stripped = clause switch
        {
            "limit" => DatabaseQueryHelpers.StripLimitAtDepthZero(query),
            "offset" => DatabaseQueryHelpers.StripOffsetAtDepthZero(query),
            "top" => DatabaseQueryHelpers.StripTopAtDepthZero(query),
            _ => DatabaseQueryHelpers.StripOrderBy(query)
        };
        Assert.Equal(expected, stripped);
    }

    [Fact]
    public void SplitCTE_separates_every_cte_from_the_main_query()
    {
        // Every CTE up to the closing parenthesis of the last one forms the prefix; a query with
        // WITH only inside a literal gets an empty prefix.
        Assert.Equal(("WITH c AS (SELECT 1 a), d AS (SELECT a FROM c)", "SELECT * FROM d"),
            DatabaseQueryHelpers.SplitCTEAndMainQuery("WITH c AS (SELECT 1 a), d AS (SELECT a FROM c) SELECT * FROM d"));
        Assert.Equal(("", "SELECT 'WITH' FROM t"), DatabaseQueryHelpers.SplitCTEAndMainQuery("SELECT 'WITH' FROM t"));
    }

    /// <summary>
    /// The name o'k\ becomes a literal: the quote is doubled for every engine, MySQL also doubles
    /// the backslash, and SQL Server adds the N prefix.
    /// </summary>
    [Theory]
    [InlineData(DatabaseType.PostgreSQL, "'o''k\\'")]
    [InlineData(DatabaseType.MySQL, "'o''k\\\\'")]
    [InlineData(DatabaseType.SQLServer, "N'o''k\\'")]
    public void Catalog_queries_take_names_as_escaped_literals(DatabaseType type, string literal)
    {
        Assert.Contains(literal, DatabaseQueryHelpers.GetFieldsQuery(type, "s", "o'k\\", null));
    }

    /// <summary>
    /// Page 3 of size 10 gives OFFSET 20, as (3 − 1) × 10. Trailing semicolons and line breaks are
    /// dropped, and existing TOP, LIMIT or FIRST clauses are replaced when paging. ORDER BY 1 is
    /// added where paging or some limits need an order and there is no outer ORDER BY. PostgreSQL
    /// and ODBC keep a limit already present. Count queries strip ordering and paging and wrap the
    /// rest in COUNT(*), leaving any CTE outside; Oracle omits AS.
    /// </summary>
    [Theory]
    [InlineData(DatabaseType.SQLServer, "limit", "WITH c AS (SELECT a FROM t) SELECT DISTINCT a FROM c;", "WITH c AS (SELECT a FROM t) SELECT DISTINCT TOP 10 a FROM c ORDER BY 1")]
    [InlineData(DatabaseType.SQLServer, "limit", "SELECT a FROM t ORDER BY a", "SELECT TOP 10 a FROM t ORDER BY a")]
    [InlineData(DatabaseType.SQLServer, "page", "SELECT TOP 5 a FROM t", "SELECT a FROM t ORDER BY 1 OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY")]
    [InlineData(DatabaseType.SQLServer, "count", "WITH c AS (SELECT a FROM t) SELECT a FROM c ORDER BY a OFFSET 5 ROWS FETCH NEXT 5 ROWS ONLY", "WITH c AS (SELECT a FROM t) SELECT COUNT(*) as total_count FROM (SELECT a FROM c) AS count_query_wrapper")]
    [InlineData(DatabaseType.OracleDB, "limit", "SELECT a FROM t WHERE b IN (SELECT b FROM u FETCH FIRST 1 ROWS ONLY)", "SELECT a FROM t WHERE b IN (SELECT b FROM u FETCH FIRST 1 ROWS ONLY) ORDER BY 1 FETCH FIRST 10 ROWS ONLY")]
    [InlineData(DatabaseType.OracleDB, "limit", "SELECT a FROM t ORDER BY a;\n", "SELECT a FROM t ORDER BY a FETCH FIRST 10 ROWS ONLY")]
    [InlineData(DatabaseType.OracleDB, "page", "SELECT a FROM t ORDER BY a FETCH FIRST 5 ROWS ONLY", "SELECT a FROM t ORDER BY a OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY")]
    [InlineData(DatabaseType.OracleDB, "count", "WITH c AS (SELECT a FROM t) SELECT a FROM c ORDER BY a;", "WITH c AS (SELECT a FROM t) SELECT COUNT(*) total_count FROM (SELECT a FROM c) count_query_wrapper")]
    [InlineData(DatabaseType.SAPHANA, "limit", "SELECT a FROM (SELECT a FROM t LIMIT 1) x;", "SELECT a FROM (SELECT a FROM t LIMIT 1) x LIMIT 10")]
    [InlineData(DatabaseType.SAPHANA, "limit", "SELECT a FROM t; ", "SELECT a FROM t LIMIT 10")]
    [InlineData(DatabaseType.SAPHANA, "page", "SELECT a, ROW_NUMBER() OVER (ORDER BY b) r FROM t LIMIT 3", "SELECT a, ROW_NUMBER() OVER (ORDER BY b) r FROM t ORDER BY 1 LIMIT 10 OFFSET 20")]
    [InlineData(DatabaseType.SAPHANA, "count", "SELECT a FROM t ORDER BY a LIMIT 5 OFFSET 10;", "SELECT COUNT(*) as total_count FROM (SELECT a FROM t) AS count_query_wrapper")]
    [InlineData(DatabaseType.PostgreSQL, "limit", "SELECT a FROM t LIMIT 5", "SELECT a FROM t LIMIT 5")]
    [InlineData(DatabaseType.PostgreSQL, "limit", "SELECT a FROM t;\n", "SELECT a FROM t LIMIT 10")]
    [InlineData(DatabaseType.PostgreSQL, "page", "SELECT a FROM t ORDER BY a;", "SELECT a FROM t ORDER BY a LIMIT 10 OFFSET 20")]
    [InlineData(DatabaseType.PostgreSQL, "count", "SELECT a FROM t ORDER BY a LIMIT 5 OFFSET 10", "SELECT COUNT(*) as total_count FROM (SELECT a FROM t) AS count_query_wrapper")]
    [InlineData(DatabaseType.MySQL, "limit", "SELECT a FROM t;", "SELECT a FROM t LIMIT 10")]
    [InlineData(DatabaseType.MySQL, "limit", "SELECT a FROM t;\r\n", "SELECT a FROM t LIMIT 10")]
    [InlineData(DatabaseType.MySQL, "page", "SELECT a FROM t LIMIT 5", "SELECT a FROM t ORDER BY 1 LIMIT 10 OFFSET 20")]
    [InlineData(DatabaseType.MySQL, "count", "SELECT a FROM t ORDER BY a LIMIT 10, 5", "SELECT COUNT(*) as total_count FROM (SELECT a FROM t) AS count_query_wrapper")]
    [InlineData(DatabaseType.Firebird, "limit", "SELECT DISTINCT a FROM t", "SELECT FIRST 10 DISTINCT a FROM t")]
    [InlineData(DatabaseType.Firebird, "limit", "WITH c AS (SELECT a FROM t) SELECT a FROM c UNION ALL SELECT b FROM u ORDER BY 1;", "WITH c AS (SELECT a FROM t) SELECT FIRST 10 * FROM (SELECT a FROM c UNION ALL SELECT b FROM u ORDER BY 1) AS limit_wrapper")]
    [InlineData(DatabaseType.Firebird, "page", "SELECT FIRST 5 a FROM t", "SELECT FIRST 10 SKIP 20 a FROM t ORDER BY 1")]
    [InlineData(DatabaseType.Firebird, "page", "WITH c AS (SELECT a FROM t) SELECT a FROM c UNION ALL SELECT b FROM u ORDER BY 1", "WITH c AS (SELECT a FROM t) SELECT FIRST 10 SKIP 20 * FROM (SELECT a FROM c UNION ALL SELECT b FROM u) AS paginated_wrapper ORDER BY 1")]
    [InlineData(DatabaseType.Firebird, "count", "SELECT FIRST 5 SKIP 10 a FROM t ORDER BY a", "SELECT COUNT(*) as total_count FROM (SELECT a FROM t) AS count_query_wrapper")]
    [InlineData(DatabaseType.Odbc, "limit", "SELECT TOP 5 a FROM t", "SELECT TOP 5 a FROM t")]
    [InlineData(DatabaseType.Odbc, "limit", "SELECT a FROM t;\n", "SELECT a FROM t LIMIT 10")]
    [InlineData(DatabaseType.Odbc, "page", "SELECT a FROM t LIMIT 5", "SELECT a FROM t ORDER BY 1 LIMIT 10 OFFSET 20")]
    [InlineData(DatabaseType.Odbc, "page", "SELECT a FROM (SELECT a FROM t ORDER BY a LIMIT 5) x", "SELECT a FROM (SELECT a FROM t ORDER BY a LIMIT 5) x ORDER BY 1 LIMIT 10 OFFSET 20")]
    [InlineData(DatabaseType.Odbc, "count", "SELECT TOP 5 a FROM t ORDER BY a", "SELECT COUNT(*) as total_count FROM (SELECT a FROM t) AS count_query_wrapper")]
    public void Engine_rewrites_for_limit_page_and_count(DatabaseType type, string operation, string query, string expected)
    {
        var engine = DatabaseEngineFactory.Get(type, DatabaseTestServices.Provider);
        // Limit 10, page 3 with size 10, or count; the case's operation string picks the call.
        var rewritten = operation switch
        {
            "limit" => engine.ApplyLimit(query, 10),
            "page" => engine.ApplyPagination(query, 3, 10),
            _ => engine.BuildCountQuery(query)
        };
        Assert.Equal(expected, rewritten);
    }

    [Fact]
    public void Odbc_credentials_stay_whole_in_the_connection_string()
    {
        var settings = new DbConnectionSettings { DatabaseType = DatabaseType.Odbc, ConnectionString = "DSN=x", Username = "u", Password = "p;w}d" };
        var built = new OdbcConnectionStringBuilder(DatabaseEngineFactory.Get(settings.DatabaseType, DatabaseTestServices.Provider).BuildConnectionString(settings));
        // The password holding ";" and "}" must come back as one braced PWD value with the "}"
        // doubled, so it cannot end the value early or add a key.
        Assert.Equal("{p;w}}d}", built["PWD"]);
    }

    [Fact]
    public void SqlServer_numeric_maps_like_decimal()
    {
        // numeric and decimal must map to the same JavaScript type.
        Assert.Equal(SqlServerTypeMapping.MapToJsType("decimal"), SqlServerTypeMapping.MapToJsType("numeric"));
    }
}
