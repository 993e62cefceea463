namespace IRCUtils;

using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// The send budget of one session: a burst of Burst lines, then one more line every Interval
/// (the RFC 1459 client rule of two seconds a line, ten seconds ahead at most).
/// </summary>
public class FloodControl
{
    internal const int Burst = 5;
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private double m_budget = Burst;
    private readonly Stopwatch m_clock = Stopwatch.StartNew();
    private TimeSpan m_last = TimeSpan.Zero;

    /// <summary>
    /// True, and one line taken from the budget, when a line may be sent now.
    /// </summary>
    public bool RequestSend()
    {
        TimeSpan now = m_clock.Elapsed;
        m_budget = Math.Min(Burst, m_budget + (now - m_last) / Interval);
        m_last = now;
        if(m_budget < 1)
        {
            return false;
        }
        m_budget -= 1;
        return true;
    }
}

/// <summary>
/// Counts the errors of one session; ShouldAbort once MaxErrors of them fell within Span.
/// </summary>
public class ServerErrorHelper
{
    private const int MaxErrors = 10;
    private static readonly TimeSpan Span = TimeSpan.FromMinutes(1);

    private readonly Queue<DateTime> m_errors = new Queue<DateTime>();

    public void OnError()
    {
        DateTime now = DateTime.UtcNow;
        m_errors.Enqueue(now);
        while(now - m_errors.Peek() > Span)
        {
            m_errors.Dequeue();
        }
    }

    public bool ShouldAbort
    {
        get { return m_errors.Count >= MaxErrors; }
    }
}

/// <summary>
/// Away replies come with every message to an away user; the reason is shown once per nick, and
/// again only when it changes.
/// </summary>
public class AwayMessageFilter
{
    private readonly Dictionary<string, string> m_lastReason = new Dictionary<string, string>(Nicks.Comparer);

    public bool Filter(string nick, string reason)
    {
        if(m_lastReason.TryGetValue(nick, out string? last) && last == reason)
        {
            return false;
        }
        m_lastReason[nick] = reason;
        return true;
    }
}
