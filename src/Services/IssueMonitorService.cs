using Microsoft.Extensions.Hosting;
using System.Linq;

using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// What the health service thinks is worth saying right now — the same
/// recommendations the dashboard already shows, noticed even when nobody is
/// watching the window.
/// </summary>
public sealed record DetectedIssue(
    string Id,
    string Kind,
    string Category,
    string Severity,
    bool AutoFixable,
    string? WindowsSecurityPage,
    IReadOnlyDictionary<string, object> Params);

public sealed record IssueTransition(
    DetectedIssue Issue,
    bool Began,
    DateTimeOffset At,
    /// <summary>
    /// A concern that came back without us ever seeing it clear — recognized
    /// by what it is, not by a fresh identity it would have been given if its
    /// identity carried a time.
    /// </summary>
    bool Recurrence,
    /// <summary>
    /// A concern that was present when we started watching, and so not new to
    /// us. What the person already knows from the dashboard is not reported
    /// again.
    /// </summary>
    bool PresentAtStartup,
    /// <summary>
    /// What is already known is part of it again — the same problem producing
    /// more of itself, at a new count.
    /// </summary>
    bool Grew = false);

/// <summary>
/// Turns the health service's readings into distinct issues, and decides which
/// of them are new since the last pass. It is the notification service's source,
/// and everything it produces is one of the checks the dashboard already runs,
/// so nothing is recommended that the dashboard would not.
///
/// It watches on its own, every minute — so what has been reported when someone
/// opens the window is already known, and reporting never waits on a scan.
/// </summary>
public sealed class IssueMonitorService(
    Func<BasicSystemInfoDto> readSystem,
    Func<PerformanceSampleDto> readPerformance,
    Func<CancellationToken, Task<DefenderStatusDto>> readDefender,
    Func<CancellationToken, Task<ThreatDetectionReportDto>> readDetections,
    Func<long> readTempBytes,
    TimeProvider? timeProvider = null,
    Func<CancellationToken, Task<SecurityPostureDto>>? readPosture = null) : IHostedService, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>How long in the background the security readings are trusted
    /// before they are redone — the old watcher's Windows Update cadence:
    /// infrequent, never user-visible.</summary>
    public static readonly TimeSpan BackgroundSecurityInterval =
        TimeSpan.FromMinutes(15);

    /// <summary>How long the window's own polling counts as foreground
    /// attention: during it, reads stay one minute old.</summary>
    public static readonly TimeSpan ForegroundSecurityInterval = TimeSpan.FromMinutes(1);

    /// <summary>The temp size gets its own, slower cadence — directory walks
    /// are the expensive part, and the same hour scale the watcher used.</summary>
    public static readonly TimeSpan TempInterval = TimeSpan.FromHours(1);

    /// <summary>A cleared issue that comes back within this window is the
    /// occurrence we reported, not a new one.</summary>
    public static readonly TimeSpan SameOccurrenceWithin = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A window asking within 15 seconds of the last pass is answered from that pass without
    /// starting another.
    /// </summary>
    private static readonly TimeSpan FreshEnough = TimeSpan.FromSeconds(15);

    private readonly Func<BasicSystemInfoDto> _readSystem = readSystem;
    private readonly Func<PerformanceSampleDto> _readPerformance = readPerformance;
    private readonly Func<CancellationToken, Task<DefenderStatusDto>> _readDefender = readDefender;
    private readonly Func<CancellationToken, Task<ThreatDetectionReportDto>> _readDetections = readDetections;
    private readonly Func<long> _readTempBytes = readTempBytes;
    private readonly Func<CancellationToken, Task<SecurityPostureDto>>? _readPosture = readPosture;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private Timer? _timer;

    /// <summary>
    /// What changed on a pass.
    /// </summary>
    public event Action<IReadOnlyList<IssueTransition>>? Transitions;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The first tick comes 15 seconds after start, then one every minute. Each tick is
        // fire-and-forget, not cancellable, and uses the slow background cadence for security
        // reads.
        _timer = new Timer(_ => _ = EvaluateAsync(BackgroundSecurityInterval, CancellationToken.None), null,
            TimeSpan.FromSeconds(15), Interval);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // This only stops future ticks. A pass already running still finishes and may still raise
        // Transitions.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    /// <summary>
    /// What is concerning right now. Asked by the window when it opens, so the
    /// window can show what is already being watched before it runs its own
    /// checks — reporting from this is never waiting on those.
    /// </summary>
    public async Task<IReadOnlyList<ActiveIssue>> GetIssuesAsync(CancellationToken cancellationToken, bool cached = false)
    {
        DateTimeOffset? last;
        // _lastEvaluation is written inside Apply under the same gate, so it is read here under
        // the gate too.
        lock (_gate) last = _lastEvaluation;

        // Before the first ever pass there is nothing to show — and nothing
        // to report yet: the first pass establishes what was already true.
        if (last is null)
            await EvaluateAsync(ForegroundSecurityInterval, cancellationToken, true).ConfigureAwait(false);
        else if (!cached)
        {
            // This is measured from the last completed Apply. A pass that was skipped or threw
            // does not reset it.
            var age = _timeProvider.GetUtcNow() - last;
            if (age >= FreshEnough)
                _ = EvaluateAsync(ForegroundSecurityInterval, CancellationToken.None);
        }

        // The caller gets a copy taken under the gate, oldest first, so later passes never change
        // it.
        lock (_gate)
            return _active.Values.OrderBy(a => a.Since).ToList();
    }

    internal async Task EvaluateAsync(
        TimeSpan securityInterval, CancellationToken cancellationToken, bool waitIfBusy = false)
    {
        // One pass at a time: the window asks on open while the timer may be
        // due — whichever runs second adds nothing the first did not. The
        // watcher's own tick never queues behind a window: it waits the
        // interval out and asks again (the old poller's behavior).
        if (waitIfBusy)
            await _evaluating.WaitAsync(cancellationToken).ConfigureAwait(false);
        else if (!await _evaluating.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
            return;
        try
        {
            var now = _timeProvider.GetUtcNow();

            // The security readings (Defender status, posture, detections)
            // are the expensive part of a pass: reused while they are
            // younger than their cadence, read side by side when they are
            // not; a read that fails keeps the previous value.
            var refresh = _lastSecurity is null || now - _lastSecurity >= securityInterval;
            var defender = refresh
                ? TryRead(_readDefender, _defender, cancellationToken)
                : Task.FromResult(_defender);
            var detections = refresh
                ? TryRead(_readDetections, _detections, cancellationToken)
                : Task.FromResult(_detections);
            // When no posture reader was given, posture stays null on every pass.
            var posture = refresh && _readPosture is not null
                ? TryRead(_readPosture, _posture, cancellationToken)
                : Task.FromResult(_posture);
            // TryRead absorbs every failure except requested cancellation. So WhenAll throws only
            // when this pass is cancelled, and the Result reads below never block.
            await Task.WhenAll(defender, detections, posture).ConfigureAwait(false);

            _defender = defender.Result;
            _posture = posture.Result;
            _detections = detections.Result;
            if (refresh)
                _lastSecurity = now;

            // The timestamp moves on even when the read fails. A failing directory walk is retried
            // an hour later, not every minute.
            if (_lastTemp is null || now - _lastTemp >= TempInterval)
            {
                try { _tempBytes = _readTempBytes(); }
                catch { /* keep the previous reading */ }
                _lastTemp = now;
            }

            // hasTempCleanup becomes true after the first successful temp read, and stays true for
            // the rest of the session. The rules get the kept reading, not the walk itself.
            var found = TriageService.DeriveWatchIssues(_readSystem(), _readPerformance(),
                _defender, _detections, readTempBytes: () => _tempBytes ?? 0, now: now,
                hasTempCleanup: _tempBytes is not null, posture: _posture);

            // The system source is always treated as having reported. Every other source counts
            // only when its latest kept reading says it was available.
            var available = new HashSet<string> { "system" };
            if (_defender?.Available == true) available.Add("defender");
            if (_detections?.Available == true) available.Add("detections");
            if (_tempBytes is not null) available.Add("temp");

            var transitions = Apply(found, now, available);

            // Emitted outside the gate: a subscriber that reads back into this
            // service (the notification decision does) must not deadlock.
            if (transitions.Count > 0)
                Transitions?.Invoke(transitions);
        }
        finally
        {
            _evaluating.Release();
        }
    }

    private readonly SemaphoreSlim _evaluating = new(1, 1);
    private readonly object _gate = new();
    private DefenderStatusDto? _defender;
    private SecurityPostureDto? _posture;
    private ThreatDetectionReportDto? _detections;
    private long? _tempBytes;
    private DateTimeOffset? _lastSecurity;
    private DateTimeOffset? _lastTemp;
    private DateTimeOffset? _lastEvaluation;
    private readonly Dictionary<string, ActiveIssue> _active = [];
    private readonly Dictionary<string, (ActiveIssue Issue, DateTimeOffset At)> _recentlyCleared = [];

    // Every source this service has read this session. The first read of a source is
    // a statement of what is already true — never an event that has just happened —
    // so a concern found on it is never reported, and a source the service depends on
    // going dark later never reads as that concern having cleared.
    private readonly HashSet<string> _sourcesSeen = [];

    /// <summary>
    /// Folds one pass into the active set and says what changed. The time is
    /// passed in, so the window-not-reporting and recurrence rules are testable
    /// without a clock; a recurrence keeps the original moment its issue was
    /// raised (the report window is anchored there).
    /// </summary>
    private IReadOnlyList<IssueTransition> Apply(
        IReadOnlyList<DetectedIssue> found, DateTimeOffset now,
        IReadOnlySet<string> available)
    {
        var transitions = new List<IssueTransition>();

        lock (_gate)
        {
            // Read for the first time on this pass, whatever its result: every concern it
            // found is already true, and whatever it could not say is not a concern.
            var fresh = available.Where(source => !_sourcesSeen.Contains(source)).ToHashSet();
            // The sources are recorded before issues are folded in, so "fresh" reflects only this
            // pass.
            _sourcesSeen.UnionWith(available);

            _lastEvaluation = now;
            // Entries cleared 30 minutes ago or more are dropped first. For example, an issue
            // cleared at 10:00 that returns at 10:29 is a recurrence and keeps its old Since. If
            // it returns at 10:30, it is a new occurrence with Since set to now.
            foreach (var (id, cleared) in _recentlyCleared
                .Where(c => now - c.Value.At >= SameOccurrenceWithin).ToList())
                _recentlyCleared.Remove(id);

            var foundIds = new HashSet<string>();
            foreach (var issue in found)
            {
                foundIds.Add(issue.Id);
                if (_active.TryGetValue(issue.Id, out var known))
                {
                    // Still true: refresh the numbers, announce nothing —
                    // except when "already known" has itself grown.
                    _active[issue.Id] = known with { Issue = issue };
                    // Growth is announced only when the count strictly increases. Issues without a
                    // numeric "count" read as 0 and never grow. A count that falls is stored
                    // silently.
                    if (Count(issue) > Count(known.Issue))
                        transitions.Add(new IssueTransition(issue, false, now,
                            Recurrence: false, PresentAtStartup: false, Grew: true));
                    continue;
                }
                // A concern that is back — under its own id, carrying the time
                // its condition was observed when the source records one —
                // is the occurrence we already reported: kept, not announced
                // again. A fresh identity with a changed time looks exactly
                // like this; only a condition since cleared counts.
                var recurrence = _recentlyCleared.Remove(issue.Id, out var prior);
                // Carried over: a concern found again within the same-occurrence
                // window has still been true since it was first raised.
                var since = recurrence ? prior.Issue.Since : now;
                _active[issue.Id] = new ActiveIssue(issue, since);
                // An issue counts as present at startup when its source was read for the first
                // time on this pass, even if the service has been running for a while.
                transitions.Add(new IssueTransition(issue, true, now, recurrence,
                    fresh.Contains(SourceOf(issue))));
            }

            // A concern clears only when the source that produces it REPORTED on this
            // pass. One that did not say — warming up, timed out, threw — is not read
            // as clean. Left to itself the notification service records a
            // resolution it never heard of, and the next reading of that condition
            // starts a new occurrence.
            foreach (var (id, active) in _active
                .Where(a => !foundIds.Contains(a.Key) && available.Contains(SourceOf(a.Value.Issue)))
                .ToList())
            {
                // Keeping the ActiveIssue, with its Since, is what lets a quick return carry the
                // original moment over.
                _active.Remove(id);
                _recentlyCleared[id] = (active, now);
                // A clearing is sent with Began false and with neither the recurrence nor the
                // startup flag set.
                transitions.Add(new IssueTransition(active.Issue, false, now, false, false));
            }
        }

        return transitions;
    }

    private static double Count(DetectedIssue issue) =>
        issue.Params.TryGetValue("count", out var value) && value is IConvertible
            ? Convert.ToDouble(value)
            : 0;

    /// <summary>
    /// Which source produced an issue — the one it depends on to keep being true.
    /// Named by the id prefix; a prefix it does not know is the system source.
    /// </summary>
    private static string SourceOf(DetectedIssue issue) =>
        issue.Id switch
        {
            var id when id.StartsWith("defender-", StringComparison.Ordinal) => "defender",
            var id when id.StartsWith("threats-", StringComparison.Ordinal) => "detections",
            var id when id.StartsWith("temp-", StringComparison.Ordinal) => "temp",
            _ => "system"
        };

    // One failed section must not sink the pass; cancellation always does.
    private static async Task<T?> TryRead<T>(
        Func<CancellationToken, Task<T?>> read, T? previous,
        CancellationToken cancellationToken) where T : class
    {
        // Any failure other than a requested cancellation keeps the previous value. This includes
        // a cancellation raised by a token other than the caller's, and a first-ever failure,
        // which leaves the value null.
        try { return await read(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return previous; }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Disposing while a pass is running makes its final Release throw, so callers stop the
        // service first.
        _evaluating.Dispose();
    }
}
