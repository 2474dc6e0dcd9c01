using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Windows only. One principal context per context type is kept for the life of the program, since
/// a found principal keeps using its context (e.g. to list group members).
/// </summary>
internal sealed class WindowsAccountManagement : IWindowsAccountManagement, IDisposable
{
    private readonly ConcurrentDictionary<ContextType, PrincipalContext> _contexts = new();

    public Principal FindPrincipalBySid(ContextType contextType, string sid)
    {
        var context = _contexts.GetOrAdd(contextType, type => new PrincipalContext(type));

        return Principal.FindByIdentity(context, IdentityType.Sid, sid);
    }

    public void Dispose()
    {
        foreach (var context in _contexts.Values)
        {
            context.Dispose();
        }
    }
}
