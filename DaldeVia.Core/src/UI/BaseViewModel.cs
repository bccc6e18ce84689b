using System;
using System.Threading;

namespace DaldeVia.Core.UI;

/// <summary>Common ViewModel base: owns a cancellation source that is cancelled once on dispose.</summary>
public abstract class BaseViewModel : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    /// <summary>
    /// Reading this after Dispose throws ObjectDisposedException.
    /// </summary>
    protected CancellationToken Token => _cts.Token;

    public virtual void Dispose()
    {
        // A repeat Dispose returns here and never touches the already disposed source.
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); }
        catch { /* a failing cancellation callback must not stop disposal */ }
        _cts.Dispose();
        GC.SuppressFinalize(this);
    }
}
