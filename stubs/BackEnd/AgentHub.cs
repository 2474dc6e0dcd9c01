// The back-end's real-time hub as the program's FetchHub meets it (see Program.cs): a connection
// is one program of one signed-in user on one instance; the methods the program calls on it are
// only recorded. Commands to the program go out through /test/hub (BackEndStandIn).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace ixvoTra.Sync.Stubs.BackEnd;

public class AgentHub(StandInState state) : Hub
{
    public override Task OnConnectedAsync()
    {
        // The bearer token and the instance id were checked before the connection reached here.
        var request = Context.GetHttpContext()!.Request;
        var user = state.UserOf(request.Headers.Authorization)!;
        var instanceId = Guid.Parse(request.Headers[BackEndStandIn.InstanceIdHeaderName]!);

        lock (state)
        {
            state.Programs.Add(new ConnectedProgram(Context.ConnectionId, user.Id, instanceId));
        }

        state.Record("Connected", user.Id, instanceId, Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        var program = Current();
        lock (state)
        {
            state.Programs.RemoveAll(p => p.ConnectionId == Context.ConnectionId);
        }

        state.Record("Disconnected", program?.UserId, program?.InstanceId, exception?.Message);
        return base.OnDisconnectedAsync(exception);
    }

    public void SyncHeartbeat(string commonInfo, string machineName)
    {
        Record(nameof(SyncHeartbeat), new { commonInfo, machineName });
    }

    public void OnStorageScanStarted(JsonElement storageScan)
    {
        Record(nameof(OnStorageScanStarted), storageScan);
    }

    public void OnStorageScanStopped(JsonElement storageScan)
    {
        Record(nameof(OnStorageScanStopped), storageScan);
    }

    private void Record(string kind, object data)
    {
        var program = Current();
        state.Record(kind, program?.UserId, program?.InstanceId, data);
    }

    private ConnectedProgram? Current()
    {
        lock (state)
        {
            return state.Programs.FirstOrDefault(p => p.ConnectionId == Context.ConnectionId);
        }
    }
}
