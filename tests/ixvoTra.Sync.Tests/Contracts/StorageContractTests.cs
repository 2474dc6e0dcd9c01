using System.Net;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ixvoTra.Sync.Tests.Contracts;

public class StorageContractTests
{
    private static StorageDto Storage() => new()
    {
        Id = Guid.NewGuid(), UserId = Guid.NewGuid(), SyncInstanceId = Guid.NewGuid(), AccountIntegrationId = Guid.NewGuid(),
        Type = StorageType.OneDriveForBusiness, Status = StorageStatus.Offline, IsPublic = true, CustomName = "Mail",
        OwnerUser = "owner@example.test", ServiceEndpoint = "https://example.test/sites/mail",
        RootFolder = new StorageInfoFolderDto { Id = "root", Name = "Mail", WebUrl = "https://example.test/sites/mail/root", StorageType = StorageType.OneDriveForBusiness, IsRootFolder = true },
        FoldersIndexingIsEnable = true, FoldersIndexingInterval = TimeSpan.FromHours(2), FoldersIndexingScanStartTime = new TimeOnly(3, 30),
        FoldersIndexingLastSuccessfulScanAt = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Local),
        MessagesIndexingInterval = TimeSpan.FromDays(1), MessagesIndexingScanStartTime = new TimeOnly(22, 0), FolderDepthToConsider = 4
    };

    [Fact]
    public void StorageSurvivesTheWire()
    {
        var storage = Storage();

        var back = StorageProto.Parser.ParseFrom(storage.ToProto().ToByteArray()).ToDomain();

        // Comparing JSON text covers every public property, the nested RootFolder included,
        // without relying on StorageDto's own equality.
        Assert.Equal(JsonSerializer.Serialize(storage), JsonSerializer.Serialize(back));
    }

    [Fact]
    public async Task ClientReachesTheServiceOverHttp2()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port. HTTP/2 only is needed because the gRPC channel
        // talks plain-text HTTP/2 without TLS negotiation.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(Storage());
        await using var app = builder.Build();
        app.MapGrpcService<Distributor>();
        await app.StartAsync();
        // After StartAsync, app.Urls holds the single bound address with its real port.
        using var channel = GrpcChannel.ForAddress(app.Urls.Single());
        var client = new ConfigurationDistributor.ConfigurationDistributorClient(channel);
        var storage = app.Services.GetRequiredService<StorageDto>();
        // UpdateStorage mutates this same instance, so the expected JSON must be captured before
        // any call.
        var expected = JsonSerializer.Serialize(storage);

        var listed = await client.GetStoragesAsync(new GetStoragesRequestProto { Refresh = true });
        var updated = (await client.UpdateStorageAsync(new UpdateStorageDto { StorageId = storage.Id, CustomName = "Renamed" }.ToProto())).ToDomain();
        // An id the service does not hold gives a result with an error and no value, not an RPC
        // failure.
        var unknown = await client.UpdateStorageAsync(new UpdateStorageDto { StorageId = Guid.NewGuid() }.ToProto());

        Assert.Equal(expected, JsonSerializer.Serialize(listed.StoragesList.Single().ToDomain()));
        Assert.True(updated.IsSuccess);
        // The interval, left out of the update, keeps its two hours because a null field leaves
        // the stored value as it was.
        Assert.Equal(("Renamed", TimeSpan.FromHours(2)), (updated.Value!.CustomName, updated.Value.FoldersIndexingInterval));
        Assert.Equal(["not found"], unknown.ToDomain().Errors);
        Assert.Null(unknown.ToDomain().Value);
        Assert.Equal("ixvotra.ConfigurationDistributor", ConfigurationDistributor.Descriptor.FullName);
        await app.StopAsync();
    }

    // Answers as the service program's ConfiguratorGrpcService does, over one storage.
    private sealed class Distributor(StorageDto storage) : ConfigurationDistributor.ConfigurationDistributorBase
    {
        public override Task<StoragesProto> GetStorages(GetStoragesRequestProto request, ServerCallContext context) =>
            Task.FromResult(request.Refresh ?? false ? new StoragesProto { StoragesList = { storage.ToProto() } } : new StoragesProto());

        public override Task<UpdateStorageResultProto> UpdateStorage(UpdateStorageProto request, ServerCallContext context)
        {
            var update = request.ToDomain();
            if (update.StorageId != storage.Id)
                return Task.FromResult(new ResultDto<StorageDto> { Errors = ["not found"] }.ToProto());
            storage.CustomName = update.CustomName ?? storage.CustomName;
            storage.FoldersIndexingInterval = update.FoldersIndexingInterval ?? storage.FoldersIndexingInterval;
            return Task.FromResult(new ResultDto<StorageDto>(storage).ToProto());
        }
    }
}
