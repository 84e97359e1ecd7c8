// Stand-in for Telvonex.GalviTia.Core.Hosting.ReadinessGate (maker's library, not available):
// a one-way gate the host opens once start-up work is done; gated services wait on it.
namespace Telvonex.GalviTia.Core.Hosting;

public sealed class ReadinessGate
{
    private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsOpen => _opened.Task.IsCompleted;

    public void Open() => _opened.TrySetResult();

    public Task WaitAsync(CancellationToken cancellationToken) => _opened.Task.WaitAsync(cancellationToken);
}
