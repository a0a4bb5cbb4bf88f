// Runs the control-server stand-in (ControlServer.cs) until Ctrl+C:
//   dotnet run --project stubs/ControlServer [-- http://127.0.0.1:18780/]
namespace BrireLio.Stubs;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18780/";
        using var server = new ControlServer(prefix);
        server.Start();
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, stop) => { stop.Cancel = true; stopped.TrySetResult(); };
        Console.WriteLine("Control server stand-in listening on " + prefix);
        await stopped.Task.ConfigureAwait(false);
    }
}
