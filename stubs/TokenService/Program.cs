// Stand-in for the token service that SASClient calls: it checks the shared secret and signs a
// short-lived SAS link for one blob in the storage account of its connection string (Azurite here).
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Ixlavio.Global.BlobSASClient.InterfaceModel;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var settings = app.Configuration;
var service = new BlobServiceClient(settings["StorageConnectionString"]);

app.MapPost("/token", (TokenRequest request) =>
{
    if (request.SharedSecret != settings["SharedSecret"])
    {
        return Results.Unauthorized();
    }
    var container = service.GetBlobContainerClient(request.BlobContainerName);
    container.CreateIfNotExists();
    var sas = new BlobSasBuilder
    {
        BlobContainerName = request.BlobContainerName,
        BlobName = request.BlobName,
        Resource = "b",
        ExpiresOn = DateTimeOffset.UtcNow.AddMinutes(settings.GetValue<int>("LinkLifetimeMinutes"))
    };
    sas.SetPermissions(BlobSasPermissions.Read | BlobSasPermissions.Create | BlobSasPermissions.Write);
    // The client signs with the StorageSharedKeyCredential read from the connection string.
    var uri = container.GetBlobClient(request.BlobName).GenerateSasUri(sas);
    return Results.Ok(new TokenResponse { BlobUri = uri.ToString(), ValidUntil = sas.ExpiresOn });
});

app.Run();
