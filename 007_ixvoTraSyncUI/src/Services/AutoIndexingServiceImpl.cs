/*
 * Lets the client schedule or delete auto-indexing jobs by relaying each request to the
 * configuration distributor over gRPC. Scheduling a batch of storages throws
 * NotSupportedException, so each storage must be scheduled alone.
 */
using ixvoTra.Sync.Application.Indexing;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.HttpClients.Models;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

public class AutoIndexingServiceImpl : IAutoIndexingService
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public AutoIndexingServiceImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public async Task ScheduleJob(StorageDto storage)
    {
        // The storage is converted to its protobuf form before sending. No cancellation token is
        // passed, so only the ten second deadline ends a stalled call.
        await _grpcClient.ScheduleJobAsync(
            storage.ToProto(),
            deadline: GrpcClientDefaults.Deadline);
    }

    public Task ScheduleJobs(IReadOnlyList<StorageDto> storages)
    {
        throw new NotSupportedException(
            $"{nameof(ScheduleJobs)} shouldn't be used on client side");
    }

    public async Task DeleteJobs()
    {
        await _grpcClient.DeleteJobsAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);
    }
}
