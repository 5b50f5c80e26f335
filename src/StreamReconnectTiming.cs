using System;
using System.Diagnostics;

namespace GarnoRa
{
/// <summary>
/// Paces reconnects after an event stream ends without error. A stream gets a 250 ms window
/// that starts at its first packet; when it ends, the reconnect waits for whatever is left of
/// that window, so short healthy streams cannot turn into a request loop.
/// </summary>
internal sealed class StreamReconnectTiming
{
    const double Window = 250;
    readonly object sync = new object();
    readonly Func<double> clock;
    double firstPacket;
    bool observed;

    /// <summary>
    /// clockMilliseconds reads a monotonic clock in milliseconds; null uses a stopwatch started
    /// here.
    /// </summary>
    public StreamReconnectTiming(Func<double> clockMilliseconds)
    {
        if (clockMilliseconds == null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            clockMilliseconds = () => watch.Elapsed.TotalMilliseconds;
        }
        clock = clockMilliseconds;
    }

    /// <summary>
    /// Called for every packet, heartbeats included. Only the first one is recorded, so later
    /// packets never restart the window.
    /// </summary>
    public void ObservePacket()
    {
        lock (sync)
        {
            if (observed) return;
            firstPacket = clock();
            observed = true;
        }
    }

    /// <summary>
    /// 250 before any packet (however long the HTTP setup took); otherwise the rest of the 250 ms
    /// since the first packet, rounded up so elapsed time plus the delay reaches 250, and never
    /// below 0.
    /// </summary>
    public int DelayMilliseconds
    {
        get
        {
            lock (sync)
            {
                if (!observed) return (int)Window;
                double remaining = Window - (clock() - firstPacket);
                return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
            }
        }
    }
}
}
