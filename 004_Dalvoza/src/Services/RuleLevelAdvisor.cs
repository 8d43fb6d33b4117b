/*
 * Turns one hunting event into a fixed list of six rule-level choices, each marked available or
 * not from the fields the event carries, with a reason shown when it is not. Describe works out
 * which signer, name, hash, path and version facts exist, builds the options in a set order, and
 * passes them to MarkRecommended, which flags at most one of them. Each RuleLevelOption record
 * then supplies its own display and trade-off text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models;

#nullable enable
#pragma warning disable CS1591

namespace Dalvoza.Services;

/// <summary>
/// One rule level this event can be allowed at, with what it matches and what it trades away.
/// </summary>
public sealed record RuleLevelOption(
    LocalRuleLevel Level,
    string Title,
    string Matches,
    RuleDurability Durability,
    RuleScope Scope,
    bool IsAvailable,
    string UnavailableReason,
    bool IsRecommended)
{
    /// <summary>
    /// Unavailable options show their reason in place of the trade-off, so callers can use one
    /// column for both; an available narrow durable option reads "Durable · this file".
    /// </summary>
    public string TradeOff => !IsAvailable ? UnavailableReason : $"{Durability} · {ScopeLabel}";

    /// <summary>
    /// Any scope without its own arm, Unsafe included, falls through to "over-broad".
    /// </summary>
    private string ScopeLabel => Scope switch
    {
        RuleScope.Exact => "this build only",
        RuleScope.Narrow => "this file",
        RuleScope.Broad => "this publisher",
        _ => "over-broad",
    };

    public string Display => IsRecommended ? Title + "  (recommended)" : Title;
}

/// <summary>
/// Tells the operator which rule levels an event can support, and which they should pick.
/// </summary>
public static class RuleLevelAdvisor
{
    public static IReadOnlyList<RuleLevelOption> Describe(AdvancedHuntingEvent target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Only a usable signer from live verification counts as a recovered certificate; signers
        // read from the device file do not.
        var verified = target.Signers.FirstOrDefault(s =>
            s.Source == SignerSource.LiveVerification && s.IsUsable);
        // A certificate anchor exists if Defender recorded the issuer TBS hash or a live
        // verification supplied a usable signer.
        var hasCert = !string.IsNullOrWhiteSpace(target.IssuerTBSHash) || verified is not null;
        var fileName = Coalesce(target.OriginalFileName, target.FileName);
        var hasName = !string.IsNullOrWhiteSpace(fileName);
        var hasHash = !string.IsNullOrWhiteSpace(target.SHA256);
        var hasPath = !string.IsNullOrWhiteSpace(target.FolderPath);
        var hasVersion = !string.IsNullOrWhiteSpace(target.FileVersion);
        // Publisher text falls back from the event's publisher to the verified signer's, then to
        // the literal "this publisher", so the match text is never blank.
        var publisher = Coalesce(target.PublisherName, Coalesce(verified?.PublisherName, "this publisher"));
        // The recovery note appears only when the signer came from live verification because no
        // TBS hash was recorded.
        var recovered = verified is not null && string.IsNullOrWhiteSpace(target.IssuerTBSHash)
            ? $" Signer recovered from the copy on {Coalesce(verified.VerifiedOnDevice, "this machine")}."
            : string.Empty;

        // A file-certificate signer without a certificate anchor means the file is signed but
        // unusable for a signer rule, which gets a different reason than an unsigned file.
        var whySigned = !hasCert &&
                        target.Signers.Any(s => s.Source == SignerSource.DeviceFileCertificate)
            ? "This file is signed, but Defender did not record the certificate hash a rule needs. Verify it on a device to recover the signer, or use a hash rule."
            : "This file is not signed, so there is no certificate to anchor the rule to.";

        // List order is the preference order MarkRecommended relies on; for example an unsigned
        // event with a SHA-256 leaves Hash as the first available safe option, so Hash is
        // recommended.
        var options = new List<RuleLevelOption>
        {
            new(LocalRuleLevel.FilePublisher,
                "File publisher",
                $"'{fileName}' when signed by {publisher}.{recovered}".TrimEnd(),
                RuleDurability.Durable, RuleScope.Narrow,
                hasCert && hasName,
                !hasCert ? whySigned : "This event carries no file name.",
                IsRecommended: false),

            new(LocalRuleLevel.Publisher, "Publisher",
                $"Everything signed by {publisher}.{recovered}".TrimEnd(),
                RuleDurability.Durable, RuleScope.Broad,
                hasCert, whySigned,
                IsRecommended: false),

            new(LocalRuleLevel.FileVersion, "Signed version",
                $"'{fileName}' at version {Coalesce(target.FileVersion, "?")} or later, from {publisher}.{recovered}".TrimEnd(),
                RuleDurability.Moderate, RuleScope.Narrow,
                hasCert && hasName && hasVersion,
                !hasCert ? whySigned : !hasName ? "This event carries no file name." : "This event carries no file version.",
                IsRecommended: false),

            new(LocalRuleLevel.Hash, "Hash",
                "Exactly this build, by SHA-256",
                RuleDurability.Fragile, RuleScope.Exact,
                hasHash, "This event carries no SHA-256 hash.",
                IsRecommended: false),

            new(LocalRuleLevel.FileName, "File name",
                $"Any file called '{fileName}', signed or not",
                RuleDurability.Moderate, RuleScope.Unsafe,
                hasName, "This event carries no file name.",
                IsRecommended: false),

            new(LocalRuleLevel.FilePath, "File path",
                $"Anything under {Coalesce(target.FolderPath, "this folder")}",
                RuleDurability.Moderate, RuleScope.Unsafe,
                hasPath, "This event carries no folder path.",
                IsRecommended: false),
        };

        return MarkRecommended(options);
    }

    /// <summary>
    /// Marks the best level that is safe to offer by default. A file name or a folder rule is
    /// never recommended.
    /// </summary>
    private static IReadOnlyList<RuleLevelOption> MarkRecommended(List<RuleLevelOption> options)
    {
        // File name and path options carry Unsafe scope, so this never picks them even when they
        // are the only available ones.
        var pick = options.FirstOrDefault(o => o.IsAvailable && o.Scope != RuleScope.Unsafe);
        if (pick is null)
        {
            // With no safe available option, every option stays unrecommended.
            return options;
        }

        for (var i = 0; i < options.Count; i++)
        {
            // Each level appears once in the list, so exactly one option is flagged.
            if (options[i].Level == pick.Level)
            {
                options[i] = options[i] with { IsRecommended = true };
            }
        }

        return options;
    }

    /// <summary>
    /// A blank or whitespace preferred value is skipped, and a null fallback yields an empty string
    /// rather than null.
    /// </summary>
    private static string Coalesce(string? preferred, string? fallback) =>
        !string.IsNullOrWhiteSpace(preferred) ? preferred : fallback ?? string.Empty;
}
