// Stand-in for the platform API that BlobUploadService calls (ABP-style JSON answers):
//   POST /api/services/app/generalBusinessIntegrator/GenerateAzureForCubeBlobKey  {"CompanyId","CubeId","ProjectId"}
//        -> {"result":{"blobKey":"<blob name>","blobUrl":"<blob URL with a create/write SAS, 1 hour>"},"success":true,...}
//        The blob is {companyId}/{projectId}/{cubeId}/{yyyyMMddHHmmssfff}-{guid}.jsonl.gz in BlobContainer (created
//        if missing) of the storage account in BlobConnectionString, signed with that account's key.
//   POST /api/services/app/generalBusinessIntegrator/ScheduleConnectorJobProcess {"ProjectId"} -> recorded in memory
//   GET  /stub/schedule-calls -> [{"projectId":7,"receivedAt":"..."}], the recorded calls in order (no token needed)
// A wrong or missing "Authorization: Bearer <PlatformToken>" gets 401 with an ABP error body
// (BlobUploadService only reads a failure's status and raw body text).
using System.Collections.Concurrent;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace StubServer;

internal static class PlatformApi
{
    private sealed record CubeBlobKeyRequest(int CompanyId, int CubeId, int ProjectId);

    private sealed record ScheduleRequest(int ProjectId);

    private sealed record ScheduleCall(int ProjectId, DateTimeOffset ReceivedAt);

    private const string Prefix = "/api/services/app/generalBusinessIntegrator";

    public static void Map(WebApplication app)
    {
        var cfg = app.Configuration;
        var scheduleCalls = new ConcurrentQueue<ScheduleCall>();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api/services/app") && !StubServerApp.BearerOk(ctx, cfg["PlatformToken"]))
            {
                await Failure(401, "Current user did not login to the application!", unauthorized: true).ExecuteAsync(ctx);
                return;
            }
            await next(ctx);
        });

        app.MapPost(Prefix + "/GenerateAzureForCubeBlobKey", async (CubeBlobKeyRequest body) =>
        {
            if (cfg["BlobConnectionString"] is not { Length: > 0 } connectionString)
                return Failure(500, "Stub: BlobConnectionString is not configured.");

            BlobContainerClient container;
            try
            {
                container = new BlobContainerClient(connectionString, cfg["BlobContainer"] is { Length: > 0 } c ? c : "cube-uploads");
                await container.CreateIfNotExistsAsync();
            }
            catch (Exception e) when (e is FormatException or Azure.RequestFailedException or HttpRequestException)
            {
                return Failure(500, $"Stub: blob storage not usable ({e.GetType().Name}: {e.Message})");
            }
            var blobName = $"{body.CompanyId}/{body.ProjectId}/{body.CubeId}/{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.jsonl.gz";
            var blob = container.GetBlobClient(blobName);
            var sas = new BlobSasBuilder(BlobSasPermissions.Create | BlobSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1))
            {
                BlobContainerName = container.Name,
                BlobName = blobName,
                Resource = "b",
            };
            return Success(new { blobKey = blobName, blobUrl = blob.GenerateSasUri(sas).ToString() });
        });

        app.MapPost(Prefix + "/ScheduleConnectorJobProcess", (ScheduleRequest body) =>
        {
            scheduleCalls.Enqueue(new ScheduleCall(body.ProjectId, DateTimeOffset.UtcNow));
            return Success(null);
        });

        app.MapGet("/stub/schedule-calls", () => Results.Json(scheduleCalls.ToArray()));
    }

    private static IResult Success(object? result) =>
        Results.Json(new { result, success = true, error = (object?)null, unAuthorizedRequest = false, __abp = true });

    private static IResult Failure(int status, string message, bool unauthorized = false) =>
        Results.Json(new
        {
            result = (object?)null,
            success = false,
            error = new { code = 0, message, details = (string?)null },
            unAuthorizedRequest = unauthorized,
            __abp = true,
        }, statusCode: status);
}
