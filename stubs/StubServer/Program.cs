// StubServer: a stand-in for two outside HTTP services, for local runs and tests (not product code).
//  1. Google's Sheets API v4, as GoogleSheetsService calls it through stubs/Google.Apis.Sheets.v4:
//       GET /v4/spreadsheets/{id}/values/{range}?valueRenderOption=&dateTimeRenderOption=
//       GET /v4/spreadsheets/{id}?fields=&ranges=&ranges=
//     Spreadsheets are <SheetsDataDir>/<id>.json files; the format is described at the top of SheetsApi.cs.
//  2. The platform API used by BlobUploadService/SendDataService:
//       POST /api/services/app/generalBusinessIntegrator/GenerateAzureForCubeBlobKey {CompanyId,CubeId,ProjectId}
//       POST /api/services/app/generalBusinessIntegrator/ScheduleConnectorJobProcess {ProjectId}
//       GET  /stub/schedule-calls   (test helper: the ScheduleConnectorJobProcess calls received, in order)
//
// Settings (configuration, so --Key=value or environment variables):
//   SheetsToken           Bearer token the Sheets API accepts (unset: every Sheets request is 401)
//   SheetsDataDir         folder of <spreadsheetId>.json files (default: current directory); read on every request
//   PlatformToken         Bearer token the platform API accepts (unset: every platform request is 401)
//   BlobConnectionString  Azure Storage connection string the SAS URLs are signed for (Azurite in tests)
//   BlobContainer         blob container, created if missing (default "cube-uploads")
//
// Command line: dotnet run --project stubs/StubServer -- --urls=http://127.0.0.1:5099 --SheetsToken=t
//                 --SheetsDataDir=/path/sheets --PlatformToken=p --BlobConnectionString="..."
// In-process:   var app = StubServerApp.Build(new[] { "--urls=http://127.0.0.1:0", "--SheetsToken=t", ... });
//               await app.StartAsync(); var baseUrl = app.Urls.First();   // actual bound port
//               ... await app.StopAsync(); await app.DisposeAsync();

StubServer.StubServerApp.Build(args).Run();

namespace StubServer
{
    public static class StubServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();

            // BlobUploadService builds "{baseUrl}/api/..."; a baseUrl ending in "/" gives "//api/...".
            app.Use((ctx, next) =>
            {
                var path = ctx.Request.Path.Value;
                if (path != null && path.Contains("//"))
                    ctx.Request.Path = new PathString(System.Text.RegularExpressions.Regex.Replace(path, "/{2,}", "/"));
                return next(ctx);
            });
            app.UseRouting();

            SheetsApi.Map(app);
            PlatformApi.Map(app);
            return app;
        }

        internal static bool BearerOk(HttpContext ctx, string? expected)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            const string scheme = "Bearer ";
            return !string.IsNullOrEmpty(expected)
                && header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                && header[scheme.Length..].Trim() == expected;
        }
    }
}
