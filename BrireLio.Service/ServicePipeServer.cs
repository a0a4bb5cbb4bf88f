using System.IO.Pipes;
using BrireLio.Core;
using Microsoft.Extensions.Logging;

namespace BrireLio.Service;

/// <summary>
/// Answers the app on PipeProtocol.Name: one framed request and one response per connection.
/// A refused request still gets the current snapshot with its code.
/// </summary>
public sealed class ServicePipeServer(ClientCoordinator coordinator, ILogger<ServicePipeServer> logger)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var pipe = Listen();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Cancellation here propagates to the outer catch and ends the loop.
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A failed listener is replaced, and the one-second delay keeps a persistent
                    // failure from spinning.
                    logger.LogError("BRIRELIO pipe listener failed. Type={Type}", exception.GetType().Name);
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    pipe = Listen();
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // The next instance listens before this one is served and closed, so the pipe name
                // never disappears between two clients.
                var connected = pipe;
                pipe = Listen();
                // This is fire-and-forget. ServeAsync catches every exception itself, so none goes
                // unobserved.
                _ = ServeAsync(connected, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the instance still listening is disposed here; each served connection disposes
            // its own pipe.
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets a new instance listen while earlier connections are still
    /// being served.
    /// </summary>
    private static NamedPipeServerStream Listen() =>
        new(PipeProtocol.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                PipeResponse response;
                try
                {
                    var request = await NamedPipeServiceClient.ReadMessageAsync<PipeRequest>(pipe, cancellationToken).ConfigureAwait(false);
                    // The request is validated before the coordinator sees it.
                    PipeProtocol.Validate(request);
                    response = await coordinator.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is InvalidOperationException or ControlTransportException)
                {
                    response = new PipeResponse(PipeProtocol.Version, false, coordinator.Snapshot,
                        ClientControlException.Classify(exception, "operation_failed"));
                }
                // The write happens on both the success path and the refusal path, and a failed
                // write is only logged.
                await NamedPipeServiceClient.WriteMessageAsync(pipe, response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning("BRIRELIO pipe request failed. Type={Type}", exception.GetType().Name);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
