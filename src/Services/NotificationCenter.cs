namespace MelteNo.Core.Services;

/// <summary>
/// An occurrence the local user has not yet seen.
/// Carries raw metric and issue identifiers rather than formatted text.
/// </summary>
public sealed record PendingNotification(
    string Id,
    string Source,
    string Kind,
    string Severity,
    IReadOnlyDictionary<string, object> Params,
    string Page,
    DateTimeOffset CreatedAt);

/// <summary>
/// Turns this collector's own edge-triggered observations into notifications.
/// </summary>
/// <remarks>
/// It reuses the transition a tracker already decided rather than re-deriving an episode from
/// the current value. Offers are coalesced per source and capped per hour; only what reaches
/// <see cref="GetPending"/> is ever delivered.
/// </remarks>
public sealed class NotificationCenter
{
    /// <summary>
    /// Threat transitions are matched by this identifier and take their own path: shorter quiet
    /// window and no hourly cap.
    /// </summary>
    private const string ThreatsIssue = "threats-active";

    /// <summary>Minimum spacing between two notifications from the same source.</summary>
    public static readonly TimeSpan PerSourceInterval = TimeSpan.FromHours(6);

    /// <summary>The shorter spacing for an escalating threat.</summary>
    public static readonly TimeSpan ThreatInterval = TimeSpan.FromMinutes(5);

    /// <summary>Ceiling across all non-threat sources within one hour.</summary>
    public const int MaximumPerHour = 3;

    /// <summary>
    /// Bounds the unacknowledged backlog; past twenty, the oldest pending entry is dropped.
    /// </summary>
    private const int MaximumQueued = 20;

    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private readonly List<PendingNotification> _pending = [];
    /// <summary>
    /// Keyed by source key, so one issue or one metric-and-key pair has its own quiet window;
    /// entries are never removed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastBySource = new();
    /// <summary>
    /// Delivery times within the last hour, oldest at the front, so expired ones can be dequeued
    /// from the head.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recent = new();

    public NotificationCenter(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns without offering anything for an empty list; each transition is judged on its own.
    /// </summary>
    public void OnIssues(IReadOnlyList<IssueTransition> transitions)
    {
        foreach (var transition in transitions)
        {
            var issue = transition.Issue;

            if (issue.Id == ThreatsIssue)
            {
                // A threat that appears, or finds a further victim, is new information;
                // a threat that stays unchanged between frames is not.
                if (transition.Began || transition.Grew)
                {
                    Offer($"issue:{issue.Id}", "issue", issue.Kind, issue.Severity, issue.Params, "dashboard", threat: true);
                }

                continue;
            }

            // Only a critical problem that newly begins notifies the user; a recurrence, or one
            // already present at startup, does not.
            if (transition.Began && issue.Severity == "critical" && !transition.Recurrence && !transition.PresentAtStartup)
            {
                Offer($"issue:{issue.Id}", "issue", issue.Kind, issue.Severity, issue.Params, "dashboard");
            }
        }
    }

    /// <summary>
    /// Previous is null for a first observation, which then counts as a new episode if current is a
    /// high alert.
    /// </summary>
    public void OnAnomaly(AnomalyRecord? previous, AnomalyRecord current)
    {
        // Only a high-severity alert is worth interrupting anyone about.
        if (current.Status != AnomalyStatus.Active || current.Severity != AnomalySeverity.High)
        {
            return;
        }

        // An anomaly that was already high is not a new episode.
        if (previous is not null && previous.Severity == AnomalySeverity.High)
        {
            return;
        }

        var parameters = new Dictionary<string, object>
        {
            ["metric"] = current.Metric,
            ["key"] = current.Key,
            ["unit"] = current.Unit,
            ["expected"] = current.ExpectedValue,
            ["actual"] = current.ActualValue,
        };

        if (current.ProcessName is { } process)
        {
            parameters["process"] = process;
        }

        // The source key joins metric and key, so the same metric on different keys is
        // rate-limited separately.
        Offer($"anomaly:{current.Metric}:{current.Key}", "anomaly", current.Metric, "high", parameters, "anomalies");
    }

    public IReadOnlyList<PendingNotification> GetPending()
    {
        lock (_gate)
        {
            // Returns a copy so callers can enumerate while new offers are being added under the
            // lock.
            return _pending.ToList();
        }
    }

    public void Acknowledge(IEnumerable<string> ids)
    {
        // Duplicate or unknown ids are harmless; unmatched entries stay pending.
        var set = ids.ToHashSet();

        lock (_gate)
        {
            _pending.RemoveAll(n => set.Contains(n.Id));
        }
    }

    private void Offer(string sourceKey, string source, string kind, string severity, IReadOnlyDictionary<string, object> parameters, string page, bool threat = false)
    {
        var now = _timeProvider.GetUtcNow();

        lock (_gate)
        {
            var quietFor = threat ? ThreatInterval : PerSourceInterval;

            // Coalesce first: the same problem re-seen within its quiet window is the same story,
            // and must neither re-buzz nor spend one of the hour's slots doing so.
            if (_lastBySource.TryGetValue(sourceKey, out var last) && now - last < quietFor)
            {
                return;
            }

            // Prunes before counting; an entry exactly one hour old no longer counts, e.g. one
            // sent at 10:00 frees its slot at 11:00.
            while (_recent.Count > 0 && now - _recent.Peek() >= TimeSpan.FromHours(1))
            {
                _recent.Dequeue();
            }

            // A threat always gets through the hourly cap.
            if (!threat && _recent.Count >= MaximumPerHour)
            {
                return;
            }

            // Recorded only once the offer is accepted, so a notification dropped by the cap does
            // not start the quiet window.
            _lastBySource[sourceKey] = now;
            // Threats are enqueued too, so they still use up slots that later non-threat offers
            // would need.
            _recent.Enqueue(now);

            _pending.Add(new PendingNotification(Guid.NewGuid().ToString("N"), source, kind, severity, parameters, page, now));

            // Oldest entry goes first when the queue is full.
            if (_pending.Count > MaximumQueued)
            {
                _pending.RemoveAt(0);
            }
        }
    }
}
