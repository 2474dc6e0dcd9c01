// Stands in for the program's back-end server and its OAuth sign-in server, which can't be had
// here. One ASP.NET Core program on 127.0.0.1 serves:
// - the REST routes of IFetchClient and IFetchSharedClient (Server:BaseUrl), answered from plain
//   state: storages kept in memory from what the program creates, users and their permissions from
//   this program's own appsettings.json (section StandIn); licence features are never granted;
// - the SignalR hub the program connects to (Server:FileHubUrl = <base>/hubs/fetch), open only to a
//   bearer token this stand-in issued and a request carrying the instance-id header;
// - the sign-in endpoints /connect/authorize and /connect/token (ManagerOAuth:AuthEndpoint and
//   TokenEndpoint): authorization code with a redirect to the program's loopback listener, and
//   refresh_token;
// - for tests and tries only: /test/hub/{method} invokes a hub method on a connected program and
//   returns its answer, /test/events lists what the programs sent, /test/token issues tokens for a
//   user without a browser, /test/saved-messages and /test/saved-attachments fill the save queues,
//   PUT /test/rules?userId= sets a user's filing rules, POST /test/storages adds a cloud storage
//   with its account's token, PUT /test/folder-paths/{storageId} sets its mail-folder templates.
// Start: dotnet run --project stubs/BackEnd [--urls http://127.0.0.1:5080]
namespace ixvoTra.Sync.Stubs.BackEnd;

public static class Program
{
    public static void Main(string[] args)
    {
        BackEndStandIn.Build(null, args).Run();
    }
}
