namespace ixvoTra.Sync.Application.Indexing.Jobs;

/// <summary>
/// The job data of an index job; its property names are the job data keys.
/// </summary>
internal class DetailedIndexExecutionModel
{
    public Guid StorageId { get; set; }
}
