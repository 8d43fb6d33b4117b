using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.ViewModels;

namespace Dalvoza.Views.AppControl;

public sealed class WorkflowStep
{
    public int Number { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>
/// Turns a noisy block log into a reviewed, phased rollout.
/// 
/// Nothing this screen suggests is automatic. There is no Build button and no Deploy button
/// on it. It shows what it found and explains each suggestion.
///
/// The host page navigates to it and calls RefreshIfDataAvailable. EventSource and
/// FleetDeviceCountSource are plain delegates so it carries no dependency on the page that
/// holds the data.
/// </summary>
public partial class RuleRecommendationsView : UserControl
{
    private readonly AppControlRecommendationsViewModel _vm = new();

    public RuleRecommendationsView()
    {
        InitializeComponent();
        // The whole screen binds to one view model, which both real and demo analyses fill.
        DataContext = _vm;

        // Marks the Demo button, which loads a built-in sample instead of real data.
        Dalvoza.Services.Demo.DemoAffordance.Apply(DemoButton);
    }

    /// <summary>
    /// The block log currently behind the page, if any. Null means there is nothing to analyse
    /// yet, which is different from there being nothing in it.
    /// </summary>
    public Func<IEnumerable<AdvancedHuntingEvent>>? EventSource { get; set; }

    /// <summary>
    /// How many endpoints have reported, when the page knows.
    /// 
    /// An endpoint count, never a user count: one endpoint can carry several signed users.
    /// </summary>
    public Func<int?>? FleetDeviceCountSource { get; set; }

    /// <summary>Called by the host page when this view is opened.</summary>
    public void RefreshIfDataAvailable()
    {
        var events = EventSource?.Invoke();
        // A null or empty log leaves the previous result in place. Opening the view never clears
        // it.
        if (events != null && events.Any())
            _vm.Analyze(events, FleetDeviceCountSource?.Invoke(), isDemo: false);
    }

    /// <summary>
    /// Unlike RefreshIfDataAvailable, this passes the log even when it is null or empty, so the
    /// view model decides how to show "nothing to analyse".
    /// </summary>
    private void Analyze_Click(object sender, RoutedEventArgs e) =>
        _vm.Analyze(EventSource?.Invoke(), FleetDeviceCountSource?.Invoke(), isDemo: false);

    /// <summary>
    /// Loads a built-in sample block log, reported by 99 endpoints, so the review can be seen
    /// without connecting or enforcing anything. Always labelled a demo.
    /// </summary>
    private void Demo_Click(object sender, RoutedEventArgs e) =>
        _vm.Analyze(AppControlDemoData.Events(), 99, isDemo: true);
}
