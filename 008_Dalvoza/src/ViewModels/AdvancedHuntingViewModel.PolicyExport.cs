/*
 * Turns hunting evaluations that carry rule recommendations into App Control policy output. It can
 * append allow rules to an existing policy XML, write a consolidated fragments file, or assemble a
 * full base or supplemental policy and optionally compile it to .cip. The exports draw their rows
 * from GetExportCandidates, which uses application-group candidates in grouped view and
 * scope-filtered rows otherwise; the append export can instead take only checked rows. Outcomes
 * come back as a returned string or through StatusMessage, and exceptions inside each try block
 * are reported the same way. Smaller helpers copy a rule, save or load the KQL query, reshape
 * text, quote CSV fields, normalize GUIDs, raise property changes and hold the regexes used for
 * query transforms.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    // Appends the checked evaluations (Allow recommendations AND Hunt-only
    // executions) to an existing App Control XML policy as new allow rules,
    // via AppControlPolicyAssemblyService.AppendTo.
    // checkedOnly=true bypasses the verdict filter and takes every checked
    // row that has a recommendation.
    public string AppendExportToExistingPolicy(string path, bool checkedOnly = false)
    {
        // With no evaluations there is nothing to compare against, so a prompt is returned and the
        // policy file is never opened.
        if (Evaluations.Count == 0)
        {
            return "Run a query and Compare first.";
        }

        // The checked-rows path ignores both verdict and export scope and only requires a
        // recommendation; the default path shares its selection with the other exports.
        var candidates = checkedOnly
            ? Evaluations.Where(e => e.IsSelected && e.Recommendation != null).ToList()
            : GetExportCandidates();

        if (candidates.Count == 0)
        {
            return "Nothing to add - no events in the export scope have a rule recommendation.";
        }

        try
        {
            // Files are counted by SHA256, falling back to file name, case-insensitively; for
            // example, three rows where two share a hash count as 2 files.
            var distinctFiles = candidates.Select(e => e.Event.SHA256 ?? e.Event.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Picks the wording for the note embedded in the policy: checked rows, checked
            // publisher groups for a selected-only export in Publishers scope, and Would Still
            // Block otherwise.
            var scopeLabel = checkedOnly ? "checked rows" :
                             ExportSelectedOnly ? (SelectedExportScope == AdvancedHuntingExportScope.Publishers ? "checked publisher groups" : "checked rows") :
                             "Would Still Block";
            // Local time and the current Windows user name go into the text handed to AppendTo
            // alongside the new rules.
            var timestamp = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza added from Advanced Hunting ({scopeLabel}): {distinctFiles} files by {Environment.UserName}";

            // The whole existing file is read up front; it is only rewritten below when the result
            // holds rules, so an append that adds nothing leaves the file as it was.
            var result = AppControlPolicyAssemblyService.AppendTo(File.ReadAllText(path), candidates, timestamp);

            if (result.HasRules)
            {
                // The full policy text replaces the file; Encoding.UTF8 writes a byte order mark
                // at the start.
                File.WriteAllText(path, result.PolicyXml, Encoding.UTF8);
                // RuleCount and distinctFiles can differ, because several files may share one rule
                // or one file may yield several.
                return $"Added {result.RuleCount} missing rule(s) for {distinctFiles} file(s) to {Path.GetFileName(path)}" +
                       result.AppendQualifiers() +
                       (result.SkippedManualReview > 0 ? $" - {result.SkippedManualReview} skipped (manual review)" : "") + ".";
            }
            else
            {
                // The manual-review message is used only when every candidate was skipped; for
                // example, 4 candidates with 4 skipped gives "all 4", while 4 candidates with 2
                // skipped falls through to NothingAddedMessage.
                return result.SkippedManualReview > 0 && result.SkippedManualReview == candidates.Count ?
                    $"Nothing added - all {result.SkippedManualReview} candidate(s) need manual review." :
                    result.NothingAddedMessage(Path.GetFileName(path));
            }
        }
        catch (Exception ex)
        {
            // Failures in reading, appending or writing all end up as one returned status line
            // instead of propagating.
            return "Policy not updated: " + ex.Message;
        }
    }

    // the evaluations behind the checked application groups (or every
    // group's Allow evaluations when nothing is explicitly checked)
    private List<AdvancedHuntingPolicyEvaluation> ApplicationViewCandidates()
    {
        // The ticked list both selects the groups and, through its count, switches the verdict
        // filter below.
        var ticked = ApplicationGroups.Where(g => g.IsSelected).ToList();
        // When no group is ticked, every group counts, but only Would Still Block verdicts are kept. When some
        // groups are ticked, every verdict in those groups is kept. Distinct removes an evaluation
        // that appears in more than one group, so it is exported once.
        return (ticked.Count > 0 ? ticked : ApplicationGroups.ToList())
            .SelectMany(g => g.Evaluations)
            .Distinct()
            .Where(e => e.Recommendation != null && (ticked.Count > 0 || e.Disposition == AppControlDisposition.WouldStillBlock))
            .ToList();
    }

    // events selected for export: the application-group candidates in
    // grouped view, otherwise the rows with a recommendation that fall in
    // the current export scope.
    private List<AdvancedHuntingPolicyEvaluation> GetExportCandidates()
    {
        // The flat view filters on recommendation, then verdict, then export scope, in that order.
        if (!_groupByApplication)
        {
            // A publisher-scoped export keeps rows of any verdict. Other scopes keep only Would Still Block
            // rows before the scope filter is applied.
            return Evaluations.Where(e => e.Recommendation != null)
                                .Where(e => IsPublisherScopedExport || e.Disposition == AppControlDisposition.WouldStillBlock)
                                .Where(IsInExportScope).ToList();
        }

        // Grouped view takes its candidates from the application groups and does not apply
        // IsInExportScope.
        return ApplicationViewCandidates();
    }

    private void ExportRecommendedRulesXml(string path)
    {
        // A blank path or an empty result set returns silently, with no status change.
        if (string.IsNullOrWhiteSpace(path) || Evaluations.Count == 0)
        {
            return;
        }

        try
        {
            var candidates = GetExportCandidates();
            // events whose recommendation is Manual or carries no SuggestedXml
            // can't yield a usable rule. Skip those rows, and say so in the
            // status bar so the narrower count isn't silent.
            var skippedUnusable = candidates.Count(e => e.Recommendation!.RuleType == AppControlRuleType.ManualReview || string.IsNullOrWhiteSpace(e.Recommendation!.SuggestedXml));
            var usableCandidates = candidates.Where(e => e.Recommendation!.RuleType != AppControlRuleType.ManualReview && !string.IsNullOrWhiteSpace(e.Recommendation!.SuggestedXml)).ToList();
            // Counts events, not rule blocks; several events can collapse into one block below.
            var totalEvents = usableCandidates.Count;

            // group by unique rule signature, not by row, so duplicate
            // rules collapse into one block each.
            int publisherGroups = 0, attrGroups = 0, filePathGroups = 0, hashGroups = 0;

            // Rule blocks are collected first because the header needs the per-type group counts,
            // which are only known after all four loops have run.
            var sb = new StringBuilder();

            // --- consolidate publisher rules ---
            // one block per (PublisherName, IssuerTBSHash).
            foreach (var grp in usableCandidates.Where(e => e.Recommendation!.RuleType == AppControlRuleType.Publisher)
                                                .GroupBy(e => (e.Event.PublisherName + "|" + e.Event.IssuerTBSHash).ToUpperInvariant()))
            {
                publisherGroups++;
                var first = grp.First();
                sb.AppendLine($"  <!-- Publisher rule for '{first.Event.PublisherName ?? "(unknown)"}' " +
                              $"covers {grp.Count()} event(s) across {grp.Select(g => g.Event.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()} unique file(s) -->");
                sb.Append(IndentLinesStripComments(first.Recommendation!.SuggestedXml, "  "));
                sb.AppendLine();
            }

            // --- consolidate file attribute rules ---
            // one block per OriginalFileName (or FileDescription / FileName).
            foreach (var grp in usableCandidates.Where(e => e.Recommendation!.RuleType == AppControlRuleType.FileAttribute)
                                                .GroupBy(e => (e.Event.OriginalFileName ?? e.Event.FileDescription ?? e.Event.FileName ?? "").ToUpperInvariant()))
            {
                attrGroups++;
                var first = grp.First();
                sb.AppendLine($"  <!-- FileAttribute rule for '{first.Event.OriginalFileName ?? first.Event.FileName}' " +
                              $"covers {grp.Count()} event(s) -->");
                sb.Append(IndentLinesStripComments(first.Recommendation!.SuggestedXml, "  "));
                sb.AppendLine();
            }

            // --- consolidate file path rules ---
            // one block per portable folder path.
            foreach (var grp in usableCandidates.Where(e => e.Recommendation!.RuleType == AppControlRuleType.FilePath)
                                                .GroupBy(e => AppControlPolicyComparerService.BuildFleetPortableFilePath(e.Event.FolderOnly).ToUpperInvariant()))
            {
                filePathGroups++;
                var first = grp.First();
                var pathString = AppControlPolicyComparerService.BuildFleetPortableFilePath(first.Event.FolderOnly);
                sb.AppendLine($"  <!-- FilePath rule for '{pathString}' " +
                              $"covers {grp.Count()} event(s) -->");
                sb.Append(IndentLinesStripComments(first.Recommendation!.SuggestedXml, "  "));
                sb.AppendLine();
            }

            // --- hash rules, unique by hash|FileName ---
            foreach (var grp in usableCandidates.Where(e => e.Recommendation!.RuleType == AppControlRuleType.Hash)
                                                .GroupBy(e => ((e.Event.SHA256 ?? e.Event.AuthenticodeHash ?? "") + "|" + e.Event.FileName).ToUpperInvariant()))
            {
                hashGroups++;
                var first = grp.First();
                sb.AppendLine($"  <!-- Hash rule for '{first.Event.FileName}' " +
                              $"covers {grp.Count()} event(s) on {grp.Select(g => g.Event.DeviceName).Distinct(StringComparer.OrdinalIgnoreCase).Count()} device(s) -->");
                sb.Append(IndentLinesStripComments(first.Recommendation!.SuggestedXml, "  "));
                sb.AppendLine();
            }

            var header = new StringBuilder();
            header.AppendLine("<!-- Dalvoza - recommended App Control allow rules generated from Advanced Hunting results.");
            header.AppendLine("     Open in WDAC Wizard or paste fragments into your existing SiPolicy.xml.");
            // The "O" round-trip format includes the UTC offset of local time.
            header.AppendLine($"     Generated: {DateTime.Now:O}");
            // The null-forgiving operator assumes an environment is selected; if it is null, the
            // exception is caught below and reported as a failed export.
            header.AppendLine($"     Source environment : {SelectedEnvironment!.DisplayName}");
            header.AppendLine($"     Compared against   : {PolicySources.Count(p => p.IsSelected)} selected policy file(s)");
            header.AppendLine($"     Events covered     : {totalEvents:N0}");
            header.AppendLine($"     Consolidated into  : {publisherGroups} Publisher · {attrGroups} FileAttribute · {filePathGroups} FilePath · {hashGroups} Hash rule(s)");
            header.AppendLine("-->");
            // A single wrapper element keeps the many rule fragments inside one XML root.
            header.AppendLine("<SiPolicyFragments>");
            header.Append(sb);
            header.AppendLine("</SiPolicyFragments>");

            File.WriteAllText(path, header.ToString(), Encoding.UTF8);
            StatusMessage = $"Exported {publisherGroups + attrGroups + filePathGroups + hashGroups} consolidated rule(s) " +
                            $"covering {totalEvents:N0} event(s) to {path}." +
                            (skippedUnusable > 0 ? $" {skippedUnusable:N0} event(s) skipped (no usable rule data - see the Recommendation column)." : "");
        }
        catch (Exception ex)
        {
            StatusMessage = "Recommendation export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// As async void, callers cannot await it; the compile result updates StatusMessage after
    /// control has already returned to the caller.
    /// </summary>
    private async void ExportSupplementalPolicy(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Evaluations.Count == 0)
        {
            return;
        }

        try
        {
            var candidates = GetExportCandidates();
            // The template is assumed non-null; it decides whether a base or a supplemental policy
            // is built.
            var template = SelectedExportTemplate!;
            var basePolicyId = EffectiveBasePolicyId;
            // The policy name is the output file name without its extension.
            var policyName = Path.GetFileNameWithoutExtension(path);
            var descriptionText = template.IsBasePolicy ?
                $"Generated by Dalvoza · {DateTime.Now:O} · template: {template.ShortName} (base) · " +
                "Microsoft template boilerplate preserved so Windows still boots." :
                $"Generated by Dalvoza · {DateTime.Now:O} · template: {template.ShortName} (supplemental). " +
                "BasePolicyID must equal the PolicyID of your deployed base.";

            // The suggested compile command embeds only file names, not full paths, so it assumes
            // the command is run from the output folder.
            var result = AppControlPolicyAssemblyService.Assemble(
                candidates,
                template,
                basePolicyId,
                policyName,
                descriptionText + " · Compile with: ConvertFrom-CIPolicy -XmlFilePath '" + Path.GetFileName(path) + "' -BinaryFilePath '" + Path.GetFileNameWithoutExtension(path) + ".cip'");

            var skippedManualReview = result.SkippedManualReview;
            var totalFragments = result.RuleCount;

            // Nothing is written when no rule came out. The explanation picks the most specific
            // reason: no publisher ticks, ticked publishers without usable rules, no checked rows,
            // or no usable Would Still Block events.
            if (!result.HasRules)
            {
                // Distinguish "no ticks" from "some publishers checked but none with a usable rule"
                var checkedCount = PublisherGroups.Count(g => g.IsSelected);
                var why = ExportSelectedOnly ?
                    (SelectedExportScope == AdvancedHuntingExportScope.Publishers ?
                        (checkedCount == 0 ? "no publisher groups are checked in Group-by-Publisher view" :
                            $"{checkedCount:N0} checked publisher(s) have no events with a usable rule recommendation") :
                        "no 'Would Still Block' rows are checked") :
                    "no 'Would Still Block' events with usable rule data";
                StatusMessage = $"Nothing to export - {why}" +
                                (skippedManualReview > 0 ? $" ({skippedManualReview:N0} skipped - manual review required)." : ".");
                return;
            }

            // The XML is written before any compile, so it remains on disk even if compilation
            // fails.
            File.WriteAllText(path, result.PolicyXml, Encoding.UTF8);

            // Checked in order: base template, then a custom base ID, then a case-insensitive
            // match on the AllowAll ID, then the name of the selected base policy.
            var deploymentNote = template.IsBasePolicy ?
                $"deployed as a {template.ShortName} BASE policy (self-referencing PolicyID, Microsoft boot trust preserved from the template)" :
                IsCustomBasePolicySelected ?
                    $"supplemental parented to custom BasePolicyID {basePolicyId}" :
                    string.Equals(basePolicyId, AllowAllBasePolicyId, StringComparison.OrdinalIgnoreCase) ?
                        "supplemental parented to the SDK AllowAll base - REPLACE the BasePolicyID before deploying" :
                        "supplemental parented to '" + SelectedBasePolicy?.DisplayName + "'";

            // This interim message is shown while compilation runs and is replaced by one of the
            // messages below when it finishes.
            StatusMessage =
                $"Exported {template.ShortName} policy ({totalFragments} rule(s)) to {path}; {deploymentNote}. " +
                (skippedManualReview > 0 ? $"{skippedManualReview:N0} event(s) were skipped (no usable rule data - see the Recommendation column). " : "") +
                (AutoCompileCip ? "Compiling to .cip…" : "Compile with ConvertFrom-CIPolicy, deploy, and validate before enforcement.");

            if (AutoCompileCip)
            {
                // Task.Run keeps the compile call off the calling thread; the continuation resumes
                // on the captured context before StatusMessage is set.
                var compileResult = await Task.Run(() => CiPolicyCompilerService.CompileAsync(path));
                if (compileResult.Success)
                {
                    StatusMessage =
                    $"Exported {template.ShortName} policy ({totalFragments} rule(s)) to {path}, " +
                    $"compiled to {compileResult.CipFilePath}. {deploymentNote}." +
                    (skippedManualReview > 0 ? $" {skippedManualReview:N0} event(s) skipped (no usable rule data)." : "");
                }
                else
                {
                    // On failure, the message points to the XML already written and gives the
                    // manual command with placeholder paths.
                    StatusMessage =
                        $"Exported {template.ShortName} policy XML to {path}, but ConvertFrom-CIPolicy failed: {compileResult.ErrorMessage} " +
                        "Compile manually with: ConvertFrom-CIPolicy -XmlFilePath '<xml>' -BinaryFilePath '<cip>'.";
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Policy export failed: " + ex.Message;
        }
    }

    private void CopySelectedRule()
    {
        // Without a selected row that has a recommendation, there is no XML to copy.
        if (SelectedEvaluation?.Recommendation == null)
        {
            return;
        }

        try
        {
            // Any exception from the clipboard call is reported in the status bar and is not
            // rethrown.
            System.Windows.Clipboard.SetText(SelectedEvaluation.Recommendation.SuggestedXml);
            StatusMessage = "Copied recommended rule XML to clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Copy failed: " + ex.Message;
        }
    }

    private void SaveQuery(string path)
    {
        // A blank query is not written, so an empty file is never saved.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(KqlQuery))
        {
            return;
        }

        try
        {
            File.WriteAllText(path, KqlQuery, Encoding.UTF8);
            StatusMessage = "Saved query to " + path + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    private void LoadQuery(string path)
    {
        // A missing file returns silently rather than reporting an error.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // The file contents replace the current query in full through its property.
            KqlQuery = File.ReadAllText(path);
            StatusMessage = "Loaded query from " + path + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Load failed: " + ex.Message;
        }
    }

    // indents every line of a snippet by the given prefix,
    // used for the multi-rule consolidated export so each rule sits
    // legibly inside <SiPolicyFragments>.
    private static string IndentLines(string text, string indent)
    {
        // A null input returns an empty string, and an empty input is returned as is.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        var sb = new StringBuilder();
        // Splitting on \n and trimming \r handles both LF and CRLF; AppendLine then uses
        // Environment.NewLine. A trailing newline yields one final line holding only the indent;
        // for example, "a\r\nb\r\n" becomes "  a", "  b" and "  ".
        foreach (var line in text.Split('\n'))
        {
            sb.AppendLine(indent + line.TrimEnd('\r'));
        }
        return sb.ToString();
    }

    // same as IndentLines but strips any <!-- ... --> comments first and
    // drops blank lines, so a snippet's own comments don't repeat inside
    // the combined fragments file.
    private static string IndentLinesStripComments(string text, string indent)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        // The lazy, Singleline pattern removes each comment, even one spanning lines, along with
        // the whitespace after it; for example, "<!-- x -->\n<Rule/>" becomes "<Rule/>".
        var cleaned = Regex.Replace(text, @"<!--.*?-->\s*", "", RegexOptions.Singleline);
        var sb = new StringBuilder();
        foreach (var line in cleaned.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            // Lines left blank by comment removal are dropped instead of indented.
            if (!string.IsNullOrWhiteSpace(l))
            {
                sb.AppendLine(indent + l);
            }
        }
        return sb.ToString();
    }

    // quotes a CSV field if it contains the delimiter, a quote or a line break
    private static string Csv(string s)
    {
        // Null and empty input both give an empty field.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        // A quoted field doubles each inner quote; for example, a"b,c becomes "a""b,c".
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
        {
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        return s;
    }

    // forces a GUID string into the {XXXXXXXX-...} brace form the
    // BasePolicyID field expects, so a pasted GUID without braces still validates.
    private static string NormalizeGuidBrace(string id)
    {
        // Blank input, including null, is returned unchanged, without braces.
        if (string.IsNullOrWhiteSpace(id))
        {
            return id;
        }
        // Only trims, adds a missing brace at either end and upper-cases, without checking the
        // GUID's shape; for example, " ab-cd " becomes "{AB-CD}".
        id = id.Trim();
        if (!id.StartsWith("{"))
        {
            id = "{" + id;
        }
        if (!id.EndsWith("}"))
        {
            id = id + "}";
        }
        return id.ToUpperInvariant();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Regexes for query transforms, built once: the main query's `| where ActionType == 'X'`
    // filter (optionally chained with `or`; the SignerInfo block's SigningInformation filter is
    // passed over), and the marked policy-rule exclusion, vendor/product filter and device filter blocks.
    private static readonly Regex _actionTypeFilterRegex =
        new(@"\|\s*where\s+ActionType\s*==\s*'(?!AppControlCodeIntegritySigningInformation')[^']+'(?:\s*or\s+ActionType\s*==\s*'[^']+')*",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Matches the marked policy-rule exclusion block lazily, from its BEGIN marker to the first
    /// END marker plus one trailing line break. Singleline lets the dot span lines, so replacing a
    /// match removes the whole block.
    /// </summary>
    private static readonly Regex _policyExclusionRegex =
        new(@"//\s*===\s*Dalvoza: BEGIN policy-rule exclusions.*?//\s*===\s*Dalvoza: END policy-rule exclusions\s*===\s*(\r?\n)?",
            RegexOptions.Singleline);
    /// <summary>
    /// Same lazy BEGIN-to-END shape for the vendor/product filter block; the optional \r?\n also
    /// removes the line break after the END marker.
    /// </summary>
    private static readonly Regex _vendorFilterRegex =
        new(@"//\s*===\s*Dalvoza: BEGIN vendor/product filter.*?//\s*===\s*Dalvoza: END vendor/product filter\s*===\s*(\r?\n)?",
            RegexOptions.Singleline);
    /// <summary>
    /// Matches the device filter block the same way; no IgnoreCase is set, so the marker text must
    /// match exactly.
    /// </summary>
    private static readonly Regex _deviceFilterRegex =
        new(@"//\s*===\s*Dalvoza: BEGIN device filter.*?//\s*===\s*Dalvoza: END device filter\s*===\s*(\r?\n)?",
            RegexOptions.Singleline);
}
