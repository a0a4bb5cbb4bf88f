using Microsoft.Extensions.Logging;

namespace BrireLio.Service;

/// <summary>
/// What the worker does with a failed step: log its type and count it as a watchdog failure.
/// </summary>
public sealed class ServiceFailureReporter(ILogger<ServiceFailureReporter> logger)
{
    public void Report(string step, Exception exception, ClientCoordinator coordinator)
    {
        logger.LogWarning("BRIRELIO worker step failed. Step={Step} Type={Type}", step, exception.GetType().Name);
        coordinator.RecordWatchdogFailure();
    }
}
