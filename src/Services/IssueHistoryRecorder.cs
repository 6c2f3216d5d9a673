namespace MelteNo.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Turns the issue monitor's transition stream into stored incidents: a machine that began
/// having an issue and later stopped writes one bounded row onto the timeline, so "slow since
/// lunch" can be answered as "started 12:04, cleared 12:09" rather than as a present tense the
/// evidence can no longer support.
/// </summary>
public sealed class IssueHistoryRecorder : IHostedService
{
    private readonly MetricHistoryStore _store;
    private readonly IssueMonitorService _monitor;
    private readonly TimeProvider _timeProvider;
    private bool _subscribed;

    /// <summary>Captures the store and the monitor whose transition stream it records from.</summary>
    public IssueHistoryRecorder(MetricHistoryStore store, IssueMonitorService monitor, TimeProvider? timeProvider = null)
    {
        _store = store;
        _monitor = monitor;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Opens the store and starts receiving transitions.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscription happens before the store is opened, so StopAsync always has a handler to
        // remove even when opening failed and startup returned early.
        _monitor.Transitions += Record;
        _subscribed = true;
        // With no store there is nothing to reconcile; Record still runs and its writes fail into
        // the SqliteException catch.
        if (!_store.Open())
        {
            return Task.CompletedTask;
        }

        // Reconcile once at startup: an issue still open from the previous run that is no longer
        // active ended while nothing was watching, and is closed at this run's start time. Off
        // the start path, and not cancellable — a service shutdown is exactly the disappearance
        // this exists to account for.
        var startedAt = _timeProvider.GetUtcNow();
        _ = Task.Run(async () =>
        {
            try
            {
                // Not the cached view: before the monitor's first pass that waits for a current
                // sample rather than a possibly empty pre-start view, which would close every
                // stored issue as ended.
                var issues = await _monitor
                    .GetIssuesAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                _store.CloseIssuesNotIn(issues.Select(i => i.Issue.Id).ToHashSet(), startedAt);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or OperationCanceledException)
            {
                // Unreadable history, or a sample cancelled mid-collection after disposal. The next
                // run reconciles again rather than this run guessing.
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Stops recording. Incidents already open stay open deliberately: the next run learns
    /// at startup which of them are still real.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_subscribed)
        {
            _monitor.Transitions -= Record;
        }

        _subscribed = false;
        return Task.CompletedTask;
    }

    /// <summary>Records a batch of transitions, method-level so the recording path is exercised
    /// without raising a real event from the monitor.</summary>
    internal void Record(IReadOnlyList<IssueTransition> transitions)
    {
        foreach (var transition in transitions)
        {
            // Each transition is caught separately so one failed write does not drop the rest of
            // the batch.
            try
            {
                // Checked before Began, since a growing issue is still open and must neither close
                // nor open a row.
                if (transition.Grew)
                {
                    // Same cause, higher intensity — the incident is already open, and writing
                    // a second row would double it on the timeline.
                    continue;
                }

                if (!transition.Began)
                {
                    _store.CloseIssue(transition.Issue.Id, transition.At);
                }
                else if (transition.Recurrence)
                {
                    // Kept separate from opening a new incident, so a recurrence is written by
                    // ReopenIssue rather than as a first occurrence.
                    _store.ReopenIssue(transition.Issue, transition.At);
                }
                else
                {
                    _store.OpenIssue(transition.Issue, transition.At);
                }
            }
            catch (SqliteException)
            {
                // Unreadable or missing store. The issue still reads live this run, which is the
                // floor; absent history never becomes an assumed recovery.
            }
        }
    }
}
