using System.Diagnostics;
using System.Threading;

namespace BatchBilling.App.Support;

/// <summary>
/// Notices when the UI thread stops answering. Every few seconds it posts a ping through
/// <c>post</c>; a ping unanswered for longer than <see cref="Threshold"/> is logged once as a hang,
/// and the answer that finally comes is logged with how long it took. <c>watching</c> is asked on
/// the UI thread, when a ping is answered: a hang counts only if a window was showing then.
/// </summary>
public sealed class HangWatchdog
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Threshold = TimeSpan.FromSeconds(10);

    private readonly Action<Action> _post;
    private readonly Func<bool> _watching;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _stopped;
    private bool _pending;
    private bool _reported;
    private bool _watched;
    private long _sentAt;

    public HangWatchdog(Action<Action> post, Func<bool> watching)
    {
        _post = post;
        _watching = watching;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_stopped || _timer is not null) return;
            _timer = new Timer(_ => Tick(), null, Every, Every);
        }
    }

    /// <summary>Safe to call any number of times, from any thread.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Tick()
    {
        lock (_gate)
        {
            if (_stopped) return;
            if (_pending)
            {
                var waited = Stopwatch.GetElapsedTime(_sentAt);
                if (!_reported && _watched && waited >= Threshold)
                {
                    _reported = true;
                    SupportLog.Write($"The window has not answered for {waited.TotalSeconds:0} s.");
                }
                return;
            }
            _pending = true;
            _sentAt = Stopwatch.GetTimestamp();
        }

        try
        {
            _post(Answer);
        }
        catch (Exception ex)
        {
            // Nothing was posted, so nothing is waited for.
            lock (_gate) _pending = false;
            SupportLog.Failure("pinging the UI thread", ex);
        }
    }

    private void Answer()
    {
        bool watched;
        try
        {
            watched = _watching();
        }
        catch (Exception)
        {
            watched = false;
        }

        lock (_gate)
        {
            if (_reported)
                SupportLog.Write($"The window answered again after {Stopwatch.GetElapsedTime(_sentAt).TotalSeconds:0} s.");
            _pending = false;
            _reported = false;
            _watched = watched;
        }
    }
}
