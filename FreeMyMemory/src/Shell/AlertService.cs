/*
 * Runs the alert rules on every metrics snapshot, and hands each alert raised to the UI thread to
 * be shown. While alerts are off the rules raise nothing but still see each snapshot, so their
 * sustain timers start afresh when alerts come back on. The rules speak through the resource
 * texts and name apps as the catalog does.
 */
using System.Windows.Threading;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Shell;

/// <summary>AlertRules joined to the sampler and the UI thread.</summary>
public sealed class AlertService : IDisposable
{
    readonly MetricsSampler _sampler;
    readonly Dispatcher _dispatcher;
    readonly AlertRules _rules;
    readonly Action<Alert> _show;
    readonly Func<MetricsSnapshot, IReadOnlyList<BrowserCopies>> _hiddenTotals;

    /// <summary>Starts watching <paramref name="sampler"/>'s snapshots.</summary>
    public AlertService(MetricsSampler sampler, Dispatcher dispatcher, AppSettings settings, DateTime launchUtc,
                        Catalog catalog, Action<Alert> show,
                        Func<MetricsSnapshot, IReadOnlyList<BrowserCopies>> hiddenTotals,
                        Func<string, bool> growing, Func<string, long?> usual)
    {
        _sampler = sampler;
        _dispatcher = dispatcher;
        _show = show;
        _hiddenTotals = hiddenTotals;
        _rules = new AlertRules(settings, launchUtc, Text.Get,
            g => DisplayNames.Default.For(catalog.FindProcess(g.Root.ExeName), g.Root.Path, g.Root.ExeName),
            tip: AlertRules.TipsFrom(catalog), growing: growing, usual: usual);
        _sampler.SnapshotReady += OnSnapshot;
    }

    /// <summary>The thresholds and switches the rules use from now on.</summary>
    public void UpdateSettings(AppSettings settings) => _rules.Settings = settings;

    void OnSnapshot(MetricsSnapshot snapshot)
    {
        try
        {
            // The hidden copies are only counted while the rules can use them.
            var hidden = AlertRules.AreOn(_rules.Settings) ? _hiddenTotals(snapshot) : null;
            foreach (var alert in _rules.Evaluate(snapshot, DateTime.UtcNow, hidden))
                _dispatcher.InvokeAsync(() => _show(alert));
        }
        catch (Exception ex)
        {
            // The sampler's loop must not end over one snapshot's alerts.
            AppLog.Error("Evaluating alerts failed", ex);
        }
    }

    /// <summary>Stops watching the snapshots.</summary>
    public void Dispose() => _sampler.SnapshotReady -= OnSnapshot;
}
