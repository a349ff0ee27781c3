using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace MeasureApi.Tests.Api;

/// <summary>
/// Servidor HTTP dos testes em 127.0.0.1 (porta livre). Cinco registros em páginas de dois sob
/// data.items (page, offset ou cursor; "next", "nextLink" e o header Link apontam a próxima); com
/// ?from=data, o registro do mês dessa data; com ?bare=1, todos num array na raiz. /secure exige uma das credenciais dos testes, /login devolve o token no body
/// e /fail responde 500.
/// </summary>
public sealed class LoopbackApi : IAsyncLifetime
{
    private static readonly object[] Records =
    {
        new { id = 1, info = new { city = "Rio" } }, new { id = 2, tags = 9007199254740993 }, new { id = 3 }, new { id = 4 }, new { id = 5, tags = new[] { "x" } }
    };

    private readonly WebApplication _app;
    public string BaseUrl => _app.Urls.First();

    public LoopbackApi()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Run(Handle);
    }

    private static async Task Handle(HttpContext ctx)
    {
        var (path, q, auth) = (ctx.Request.Path.Value, ctx.Request.Query, ctx.Request.Headers.Authorization.ToString());
        if (path == "/login")
        {
            ctx.Response.Headers["X-Token"] = "tok-1";
            await ctx.Response.WriteAsJsonAsync(new { auth = new { token = "tok-1" } });
            return;
        }
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        var allowed = path == "/open" || auth == "Bearer tok-1" || auth == "Basic dTpw" /* u:p */ ||
            ctx.Request.Headers["X-Api-Key"] == "k1" || q["api_key"] == "k1" || ctx.Request.Cookies["api_key"] == "k1" ||
            (form != null && form["api_key"] == "k1" && form["kind"] == "all");
        if (path == "/fail" || !allowed)
        {
            ctx.Response.StatusCode = path == "/fail" ? 500 : 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "falha interna" });
            return;
        }
        if (q.ContainsKey("bare"))
        {
            await ctx.Response.WriteAsJsonAsync(Records);
            return;
        }
        if (q.ContainsKey("from"))
        {
            // Date-range windows of one month: the record of that month's number.
            var month = DateTime.Parse(q["from"]!, System.Globalization.CultureInfo.InvariantCulture).Month;
            await ctx.Response.WriteAsJsonAsync(new { data = new { items = Records.Skip(month - 1).Take(1) } });
            return;
        }
        var start = q.ContainsKey("page") ? (int.Parse(q["page"]!) - 1) * 2 : int.Parse(q["offset"].FirstOrDefault() ?? q["cursor"].FirstOrDefault() ?? "0");
        var next = start + 2 < Records.Length ? $"{start + 2}" : null;
        if (next != null) ctx.Response.Headers.Link = $"</open?cursor={next}>; rel=\"next\"";
        await ctx.Response.WriteAsJsonAsync(new { data = new { items = Records.Skip(start).Take(2) }, next, nextLink = next == null ? null : $"/open?cursor={next}" });
    }

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
