/*
 * Keeps the notices in a list guarded by a lock and raises Changed after every addition or
 * removal, so a listener redraws from the Current copy. Each Show also schedules its own Dismiss
 * after Lifetime on a thread-pool task, so Changed can fire off the caller's thread.
 */
namespace CalvoRia.WebApp.Components.Shared;

/// <summary>
/// The circuit's short notices (success, error, info). The Toasts component shows them; each goes
/// away after <see cref="Lifetime"/> or when dismissed.
/// </summary>
public sealed class ToastService
{
    public enum ToastKind { Info, Success, Warning, Error }

    public sealed record Toast(Guid Id, ToastKind Kind, string Message);

    private readonly List<Toast> _toasts = [];

    public TimeSpan Lifetime { get; set; } = TimeSpan.FromSeconds(5);

    public IReadOnlyList<Toast> Current { get { lock (_toasts) return [.. _toasts]; } }

    public event Action? Changed;

    public void Info(string message) => Show(ToastKind.Info, message);
    public void Success(string message) => Show(ToastKind.Success, message);
    public void Warning(string message) => Show(ToastKind.Warning, message);
    public void Error(string message) => Show(ToastKind.Error, message);

    public void Dismiss(Guid id)
    {
        lock (_toasts) _toasts.RemoveAll(t => t.Id == id);
        Changed?.Invoke();
    }

    private void Show(ToastKind kind, string message)
    {
        var toast = new Toast(Guid.NewGuid(), kind, message);
        lock (_toasts) _toasts.Add(toast);
        Changed?.Invoke();
        // Lifetime is read when the toast is shown. Dismissing a toast that is already gone still
        // raises Changed.
        _ = Task.Delay(Lifetime).ContinueWith(_ => Dismiss(toast.Id), TaskScheduler.Default);
    }
}
