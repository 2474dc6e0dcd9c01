// Stands in for the cloud storage APIs the program calls, which can't be had here: SharePoint and
// OneDrive for Business (ISharePointClient), Egnyte (IEgnyteClient) and Autodesk (IAutodeskClient,
// IAutodeskS3Client). One ASP.NET Core program on 127.0.0.1, on https (SharePoint and Egnyte are
// reached only so; a further http:// URL in "urls" serves the same routes), keeps the files of each
// storage kind in a subfolder of the root folder it is given:
//   <root>/sharepoint/<site>/<drive>/...   service endpoint https://127.0.0.1:<port>/sharepoint
//   <root>/onedrive/<site>/<drive>/...     service endpoint https://127.0.0.1:<port>/onedrive
//   <root>/egnyte/Shared/...               service endpoint https://127.0.0.1:<port>/egnyte
//   <root>/autodesk/<hub>/<project>/...    Autodesk base address https://127.0.0.1:<port>/
// The site named "root" is the tenant's root site. Ids are the item's path below its kind folder,
// Base64Url-encoded (IdOf; Autodesk puts the real API's prefixes before it, e.g. hub "b.<id>"),
// so a test can name any item it put there. Who may see what comes from
// <root>/permissions.json, read on every request (see Store.Lookup), e.g.
//   {"sharepoint": {"items": {"Team/Documents": [<drive permission>]}, "siteGroups": {"Team/3": [<member>]}},
//    "egnyte": {"users": [...], "groups": [{"id", "displayName", "members": [{"username"}]}],
//               "items": {"Shared/Mail": {"userPerms": {...}, "groupPerms": {...}}}},
//    "autodesk": {"items": {"Hub/Project/Mail": [<permission>]}, "users": {"Hub/Project": [<user>]}}}
// An item without an entry has the permissions of its nearest parent that has one.
// The API routes answer 401 without a non-empty bearer token; the download links are signed instead.
// The https certificate is self-signed for 127.0.0.1 and localhost, made once per process
// (CloudStoragesStandIn.Certificate) and written as PEM to the path given, for a client to trust.
// Start: dotnet run --project stubs/CloudStorages [--urls https://127.0.0.1:5443] [--root <folder>]
//        [--certificate <pem path>]
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace ixvoTra.Sync.Stubs.CloudStorages;

public static class Program
{
    public const string DefaultUrl = "https://127.0.0.1:5443";

    public static void Main(string[] args)
    {
        var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
        var root = settings["root"] ?? Path.Combine(Path.GetTempPath(), "ixvoTra.Sync.Stubs.CloudStorages");
        CloudStoragesStandIn.Build(settings["urls"] ?? DefaultUrl, root, settings["certificate"]).Run();
    }
}

public static class CloudStoragesStandIn
{
    /// <summary>
    /// The self-signed certificate every stand-in of this process serves; a client trusts it to
    /// reach the stand-in.
    /// </summary>
    public static X509Certificate2 Certificate { get; } = CreateCertificate();

    /// <summary>
    /// Builds the stand-in listening on the given https URL (port 0 picks a free port; read app.Urls
    /// after start) and keeping its files under rootFolder. Nothing from appsettings or the
    /// environment is read.
    /// </summary>
    public static WebApplication Build(string httpsUrl, string rootFolder, string? certificatePath = null)
    {
        if (certificatePath is not null)
            File.WriteAllText(certificatePath, Certificate.ExportCertificatePem());

        var builder = WebApplication.CreateBuilder();
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection([new("urls", httpsUrl)]);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = Certificate));
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        var store = new Store(rootFolder);
        SharePointApi.Map(app, store, "sharepoint");
        SharePointApi.Map(app, store, "onedrive");
        EgnyteApi.Map(app, store);
        AutodeskApi.Map(app, store);
        return app;
    }

    /// <summary>
    /// The id the stand-in gives the item at this path below its kind folder ("Team/Documents/A").
    /// </summary>
    public static string IdOf(string relativePath) => Store.Id(relativePath);

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=ixvoTra.Sync cloud storages stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Loaded again from PFX so that the private key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>
/// The files of every storage kind under one root folder, their ids, signed links and the
/// permissions file.
/// </summary>
internal sealed class Store(string root)
{
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// "/" is put in front so that the kind folder itself ("") has a non-empty id too.
    /// </summary>
    public static string Id(string relativePath) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes("/" + relativePath.Trim('/')));

    public static string? PathOf(string? id)
    {
        try
        {
            return id is null ? null : Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)).TrimStart('/');
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string Parent(string relativePath) => relativePath.Contains('/') ? relativePath[..relativePath.LastIndexOf('/')] : string.Empty;

    public static bool IsName(string name) => name is not ("" or "." or "..") && !name.Contains('/') && !name.Contains('\\');

    public static string Combine(string relativePath, string name) => relativePath.Length == 0 ? name : relativePath + "/" + name;

    /// <summary>
    /// The full path of an item below the kind folder; null when the path would leave it.
    /// </summary>
    public string? Full(string kind, string? relativePath)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, kind)).FullName.TrimEnd(Path.DirectorySeparatorChar);
        if (relativePath is null)
            return null;
        var full = Path.GetFullPath(Path.Combine(folder, relativePath)).TrimEnd(Path.DirectorySeparatorChar);
        return full == folder || full.StartsWith(folder + Path.DirectorySeparatorChar) ? full : null;
    }

    public bool Exists(string kind, string? relativePath) => Full(kind, relativePath) is { } full && Path.Exists(full);

    public bool IsFolder(string kind, string? relativePath) => Full(kind, relativePath) is { } full && Directory.Exists(full);

    public bool IsFile(string kind, string? relativePath) => Full(kind, relativePath) is { } full && File.Exists(full);

    /// <summary>
    /// The folders and files directly in a folder, folders first, each ordered by name.
    /// </summary>
    public IEnumerable<(string Path, bool IsFolder)> Children(string kind, string relativePath)
    {
        var directory = new DirectoryInfo(Full(kind, relativePath)!);
        return directory.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).Select(d => (Combine(relativePath, d.Name), true))
            .Concat(directory.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => (Combine(relativePath, f.Name), false)));
    }

    public DateTime Modified(string kind, string relativePath) => File.GetLastWriteTimeUtc(Full(kind, relativePath)!);

    public string Sign(string value) => Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes(value)));

    public bool IsSigned(string value, string? signature) => signature is not null && CryptographicOperations.FixedTimeEquals(
        Encoding.UTF8.GetBytes(Sign(value)), Encoding.UTF8.GetBytes(signature));

    /// <summary>
    /// The entry of permissions.json at kind/section/key (a path or a name); with inherit, the entry of the nearest
    /// parent path that has one.
    /// </summary>
    public JsonNode? Lookup(string kind, string section, string key, bool inherit = true)
    {
        var entries = Section(kind, section);
        while (entries is not null)
        {
            if (entries[key] is { } entry)
                return entry.DeepClone();
            if (!inherit || key.Length == 0)
                return null;
            key = Parent(key);
        }

        return null;
    }

    public JsonNode? Section(string kind, string section)
    {
        var file = Path.Combine(root, "permissions.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?[kind]?[section] : null;
    }

    public static async Task<byte[]> ReadBytes(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// A group whose routes answer 401 without a non-empty bearer token, as the real APIs do.
    /// </summary>
    public static RouteGroupBuilder Api(IEndpointRouteBuilder app, string prefix) => app.MapGroup(prefix).AddEndpointFilter(async (context, next) =>
    {
        string? auth = context.HttpContext.Request.Headers.Authorization;
        return auth is not null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth[7..].Trim().Length > 0
            ? await next(context)
            : Error(401, "The access token is missing.");
    });

    public static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } }, statusCode: status);

    public static IResult NotFound() => Error(404, "The item was not found.");
}
