/*
 * Starts the service process: a lone cleanup argument runs a WfpController's Disengage and exits
 * without building a host; any other arguments build a generic host that runs as a Windows
 * service, registers shared singletons and runs BrireLioWorker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BrireLio.Core;
using BrireLio.Service;

internal static class Program {
    private static async Task Main(string[] args) {
        // The list pattern matches only an array of exactly this one element, so extra arguments
        // fall through to normal startup.
        if (args is ["--cleanup-wfp"]) {
            using WfpController wfp = new();
            wfp.Disengage();
            return;
        }

#pragma warning disable CA1416
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = PipeProtocol.ServiceName);
        builder.Services.AddSingleton<ServiceFailureReporter>();
        builder.Services.AddSingleton<DeviceIdentity>();
        builder.Services.AddSingleton<ProtectedStateStore>();
        builder.Services.AddSingleton<ClientCoordinator>();
        builder.Services.AddSingleton<ServicePipeServer>();
        builder.Services.AddSingleton<TunnelSupervisor>();
        builder.Services.AddHostedService<BrireLioWorker>();
        // Blocks until the host stops.
        await builder.Build().RunAsync().ConfigureAwait(false);
#pragma warning restore CA1416
    }
}
