using ixvoTra.Sync.Domain.Indexing;
using Microsoft.Extensions.DependencyInjection;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public class FileParserFactory(IServiceProvider serviceProvider) : IFileParserFactory<MessageIndex>
{
    public IFileParser<MessageIndex> GetParser(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Extension keeps its leading dot and is lower-cased, so parsers must be registered under
        // keys like ".eml"; unknown extensions throw.
        return serviceProvider.GetRequiredKeyedService<IFileParser<MessageIndex>>(extension);
    }
}
