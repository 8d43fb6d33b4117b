/*
 * Holds the result of an AppLocker import as one row per rule plus one entry per rule collection.
 * Each AppLockerRuleRow carries its conversion state and descriptive text, and may carry the
 * publisher fields. Its Status property turns the conversion state into a display label.
 * DetailText and AppLockerImport.Summary build readable text from these rows and collections. The
 * conversion, App Control text, notes and XML fields have setters, so they can be filled in after
 * the row is created.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalvoza.Services;

/// <summary>One supported rule, reduced to the fields a Publisher rule carries.</summary>
public sealed record AppLockerPublisherInfo(
    string Publisher,
    string Product,
    string Binary,
    string Low,
    string High,
    bool Allow);

public sealed class AppLockerRuleRow
{
    public AppLockerConversion Conversion { get; set; }

    public AppLockerPublisherInfo? Pub { get; init; }

    /// <summary>
    /// Any conversion value other than the four named ones shows as "Not converted".
    /// </summary>
    public string Status => Conversion switch
    {
        AppLockerConversion.Ready          => "Ready",
        AppLockerConversion.NeedsSigner    => "Needs signer",
        AppLockerConversion.Review         => "Review",
        AppLockerConversion.StaysInAppLocker => "Stays in AppLocker",
        _                                  => "Not converted",
    };

    public string Collection { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Action { get; init; } = "";
    public string AppliesTo { get; init; } = "";
    public string Condition { get; init; } = "";
    public string Exceptions { get; init; } = "";
    public string InAppControl { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Xml { get; set; } = "";
    public string FileAttribXml { get; set; } = "";
    public string SignerXml { get; set; } = "";
    public string SignerId { get; set; } = "";
    public string ID { get; init; } = "";

    /// <summary>
    /// Builds a multi-line description of the rule. The Description, Exceptions, Notes and XML
    /// lines are left out when they are empty. Notes and the XML each get a blank line before them.
    /// </summary>
    public string DetailText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Collection} rule: {Name}");
        if (Description.Length > 0) sb.AppendLine(Description);
        sb.AppendLine();
        sb.AppendLine($"AppLocker:   {Action} {Kind} rule, applies to {AppliesTo}");
        sb.AppendLine($"             {Condition}");
        if (Exceptions.Length > 0) sb.AppendLine($"             Except: {Exceptions}");
        sb.AppendLine();
        sb.AppendLine($"App Control: [{Status}] {InAppControl}");
        if (Notes.Length > 0) sb.AppendLine().AppendLine(Notes);
        if (Xml.Length > 0) sb.AppendLine().AppendLine("Policy XML:").AppendLine(Xml);
        return sb.ToString();
    }
}

public sealed record AppLockerCollectionInfo(string Name, string Mode, int Rules);

public sealed class AppLockerImport
{
    public List<AppLockerRuleRow> Rules { get; } = new();
    public List<AppLockerCollectionInfo> Collections { get; } = new();
    public string? Error { get; init; }

    /// <summary>
    /// The mode is compared case-sensitively with "Enforce".
    /// </summary>
    public bool AnyEnforced => Collections.Any(c => c.Mode == "Enforce");

    /// <summary>
    /// An import error is returned in place of any summary. Otherwise rules are counted per
    /// lowercased status label, and the groups are ordered by label. For example, 3 Ready rows and
    /// 1 Review row give "4 rule(s): 3 ready, 1 review".
    /// </summary>
    public string Summary()
    {
        if (Error != null) return Error;
        if (Rules.Count == 0) return "No AppLocker rules found.";

        var sb = new StringBuilder();
        sb.Append($"{Rules.Count} rule(s): ");
        sb.Append(string.Join(", ", Rules.GroupBy(r => r.Status).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}")));
        sb.Append(". Collections: ");
        // Each collection is shown as its name, its lowercased mode and its rule count, for
        // example "Exe enforce (5)".
        sb.Append(string.Join("; ", Collections.Select(c => $"{c.Name} {c.Mode.ToLowerInvariant()} ({c.Rules})")));
        sb.Append('.');
        // The audit-mode note is added only when at least one collection is enforcing.
        if (AnyEnforced)
            sb.Append(" AppLocker is enforcing here; the exported App Control policy starts in audit " +
                      "mode so nothing is blocked until you test and enforce.");
        return sb.ToString();
    }
}
