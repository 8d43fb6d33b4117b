/*
 * Lets the user reorder rule levels by moving the selected level one slot up or down, or by
 * resetting the order, and saves every change of that order to preferences. The move commands can
 * run only when the selected level's position allows the step. When the order collection changes,
 * a handler saves the level names in their new order, refreshes the dependent display properties
 * and rechecks the move commands, unless a suppression flag is set. Small types for query presets
 * and for fleet impact, base policy and audit summaries sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    private void MoveRuleLevelUp(object parameter)
    {
        MoveSelectedRuleLevel(-1);
    }

    private bool CanMoveRuleLevelUp(object parameter)
    {
        // Moving up needs a selection that is not at index 0; IndexOf gives -1 for a level not in
        // the list, which also fails here.
        return SelectedRuleLevel != null && RuleLevelOrder.IndexOf(SelectedRuleLevel) > 0;
    }

    private void MoveRuleLevelDown(object parameter)
    {
        MoveSelectedRuleLevel(1);
    }

    private bool CanMoveRuleLevelDown(object parameter)
    {
        // Moving down needs the selection to be in the list and not last; with 3 levels, index 2
        // fails because 2 < 2 is false.
        return SelectedRuleLevel != null && RuleLevelOrder.IndexOf(SelectedRuleLevel) >= 0 && RuleLevelOrder.IndexOf(SelectedRuleLevel) < RuleLevelOrder.Count - 1;
    }

    private void ResetRuleLevels(object parameter)
    {
        ResetRuleLevelOrder();
    }

    private void OnRuleLevelOrderChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // While the flag is set, changes are neither saved nor announced.
        if (_suppressRuleLevelOrderPersist)
        {
            return;
        }
        // Only the names are stored, in the current order.
        _prefs.RuleLevelOrder = RuleLevelOrder.Select((AppControlFileRuleLevelInfo l) => l.Name).ToList();
        _prefs.Save();
        OnPropertyChanged("RuleLevelOrderPreview");
        OnPropertyChanged("RuleLevelOrderSummary");
        OnPropertyChanged("IsRuleOrderCustomized");
        // Whether a move is allowed depends on position, so it is rechecked after any reorder.
        RaiseRuleLevelCommandsCanExecuteChanged();
    }

    private static bool ContainsQuery(string? s, string query)
    {
        // A null string gives false rather than throwing, and case is ignored.
        return s?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Build takes two integers and returns the query text.
    /// </summary>
    public sealed record QueryPreset(string Name, string Description, Func<int, int, string> Build);

    public sealed class FleetImpactAggregate
    {
        public int UniqueBinaries { get; init; }

        public long DevicesAffected { get; init; }

        public int WouldBlockBinaryCount { get; init; }

        public double WouldBlockBinaryPercent { get; init; }

        public long WouldBlockDeviceCount { get; init; }

        public IReadOnlyList<string> TopBlockedVendors { get; init; } = new List<string>();

        public string Headline { get; init; } = "";

        public string DeploymentReadiness { get; init; } = "";
    }

    public sealed class BasePolicyOption
    {
        public string? SourceFileName { get; init; }

        public bool IsCustom { get; init; }

        public string DisplayName { get; init; } = "";

        public string PolicyId { get; init; } = "";
    }

    public sealed class PolicyAuditAggregate
    {
        public int AuditCount { get; init; }

        public int EnforcedCount { get; init; }

        public int UnknownCount { get; init; }

        public string Severity { get; init; } = "None";

        public string Headline { get; init; } = "";

        public string Detail { get; init; } = "";
    }
}
