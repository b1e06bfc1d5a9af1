// Stand-in for WPF's DispatcherTimer, compiled into the net10.0 test build only, where WPF does not
// exist; the app keeps WPF's own timer. Tick is raised on a thread-pool thread each Interval after
// Start until Stop; Start on a running timer leaves it running as it is.
using System;
using System.Threading;

namespace System.Windows.Threading;

public sealed class DispatcherTimer
{
    private readonly object _gate = new();
    private Timer? _timer;

    public TimeSpan Interval { get; set; }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
