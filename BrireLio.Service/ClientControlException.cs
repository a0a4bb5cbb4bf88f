namespace BrireLio.Service;

/// <summary>
/// Stable code for a failed control step: the server's or transport's code, an
/// InvalidOperationException whose message is already a code, else the fallback.
/// </summary>
public static class ClientControlException
{
    public static string Classify(Exception exception, string fallback)
    {
        var code = exception switch
        {
            ControlApiException api => api.Code,
            ControlTransportException transport => transport.Code,
            InvalidOperationException operation => operation.Message,
            _ => fallback
        };
        return ClientCoordinator.SafeCode(code, fallback);
    }
}

/// <summary>Refresh: the kept activation result is retried; Terminal: it is not.</summary>
public enum PendingActivationPhase { Refresh, Terminal }
