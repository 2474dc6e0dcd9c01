/*
 * Declares a Refit client for raw content transfer: it downloads a relative path as a stream or
 * uploads one with PUT, sending no token or request property.
 */
using Refit;
using ixvoTra.Sync.Shared.AccountIntegrations;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.HttpClients
{
    public interface IAutodeskS3Client
    {
        [Get("/{path}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task<Stream> DownloadContent([AliasAs("path")] string path);

        [Put("/{path}")]
        [QueryUriFormat(System.UriFormat.Unescaped)]
        Task UploadContent(StreamContent content, [AliasAs("path")] string path);
    }
}
