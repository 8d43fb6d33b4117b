using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Signers gathered on machines Dalvoza has seen. Keyed on org, name, issuer
/// TBS, product and file. One machine sees few signers, so the database is
/// meant to be merged across a fleet.
/// </summary>
public sealed class KnownSigner
{
    public string Org { get; set; } = "";
    /// <summary>The leaf certificate CN — the exact string a CN pin needs.</summary>
    public string Name { get; set; } = "";
    /// <summary>TBS hash of the root certificate named in the report; this is
    /// what gets pinned.</summary>
    public string IssuerTbs { get; set; } = "";
    /// <summary>The issuer name, what the dialog shows as "issued by".</summary>
    public string Issuer { get; set; } = "";
    public string Product { get; set; } = "";
    public string File { get; set; } = "";

    /// <summary>
    /// Upper-cased so keys compare without case; e.g. the same TBS hash in lower and upper hex
    /// gives one key.
    /// </summary>
    internal string Key => string.Join("|", Org, Name, IssuerTbs, Product, File).ToUpperInvariant();
}

public static class SignerDatabase
{
    static readonly object Gate = new();
    static List<KnownSigner>? _builtIn;
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string UserPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "known-signers.json");

    public static IReadOnlyList<KnownSigner> All()
    {
        lock (Gate)
        {
            _builtIn ??= LoadBuiltIn();
            // Built-in first, so a built-in entry wins over a user entry with the
            // same key.
            return _builtIn.Concat(LoadUser()).GroupBy(s => s.Key).Select(g => g.First()).ToList();
        }
    }

    static List<KnownSigner> LoadBuiltIn()
    {
        try
        {
            using var s = typeof(SignerDatabase).Assembly.GetManifestResourceStream("Dalvoza.KnownSigners.json");
            return s is null ? [] : JsonSerializer.Deserialize<List<KnownSigner>>(s, Json) ?? [];
        }
        catch { return []; }
    }

    static List<KnownSigner> LoadUser()
    {
        return ReadUser() ?? [];
    }

    static List<KnownSigner>? ReadUser()
    {
        try { return File.Exists(UserPath) ? JsonSerializer.Deserialize<List<KnownSigner>>(File.ReadAllText(UserPath), Json) ?? [] : []; }
        catch { return null; }
    }

    /// <summary>Merge signers into the user's file and report how many were new.</summary>
    public static int Add(IEnumerable<KnownSigner> signers)
    {
        lock (Gate)
        {
            _builtIn ??= LoadBuiltIn();
            // Built-in and already-saved keys both count as known, so re-adding a built-in signer
            // writes nothing.
            var all = ReadUser();
            // A user file that cannot be read is left as it is and nothing is added.
            if (all is null) return 0;
            var have = new HashSet<string>(_builtIn.Concat(all).Select(s => s.Key));
            var added = 0;
            foreach (var s in signers)
            {
                // Entries without org or name, or whose TBS hash is not 64 to 128 hex digits, are
                // skipped and not counted.
                if (s.Org.Length == 0 || s.Name.Length == 0 || !Regex.IsMatch(s.IssuerTbs, "^[0-9A-Fa-f]{64,128}$")) continue;
                s.IssuerTbs = s.IssuerTbs.ToUpperInvariant();
                // The key is taken after upper-casing the hash, and HashSet.Add also drops
                // duplicates within the same batch.
                if (!have.Add(s.Key)) continue;
                all.Add(s);
                added++;
            }
            if (added > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserPath)!);
                File.WriteAllText(UserPath, JsonSerializer.Serialize(all, Json));
            }
            return added;
        }
    }

    /// <summary>Signers in a pasted <c>SignerInfo.exe -s</c> capture.</summary>
    public static List<KnownSigner> ParseReport(string text)
    {
        var result = new List<KnownSigner>();
        // The report is split on its numbered separator lines; each block yields at most one
        // signer.
        foreach (var block in Regex.Split(text ?? "", @"(?m)^---- \d+\. ----\r?$"))
        {
            var pub = Regex.Match(block, @"(?m)^\s+Publisher (O=(?:""(?:[^""]|"""")*""|[^,]*)).*?, product (.*?), file (.*?), version");
            var issuer = Regex.Match(block, "<CertRoot Type=\"TBS\" Value=\"([0-9A-Fa-f]+)\"");
            var leaf = Regex.Match(block, "<CertPublisher Value=\"([^\"]*)\"");
            // A block lacking publisher, root TBS or leaf name is skipped; the issuer name alone
            // is optional.
            if (!pub.Success || !issuer.Success || !leaf.Success) continue;
            var iss = Regex.Match(block, @"\(issuer ([^)]*)\)");
            result.Add(new KnownSigner
            {
                Org = AppLockerSignerResolver.Organization(pub.Groups[1].Value),
                Name = System.Net.WebUtility.HtmlDecode(leaf.Groups[1].Value),
                IssuerTbs = issuer.Groups[1].Value,
                Issuer = iss.Success ? iss.Groups[1].Value : "",
                Product = pub.Groups[2].Value,
                File = pub.Groups[3].Value,
            });
        }
        return result;
    }

    public sealed record Match(KnownSigner Signer, string Why);

    /// <summary>The signer a publisher rule came from, if there is one to take.</summary>
    public static Match? Find(AppLockerPublisherInfo p, out string reason)
    {
        reason = "";
        var org = AppLockerSignerResolver.Organization(p.Publisher);
        if (org.Length == 0) return null;
        var forOrg = All().Where(s => s.Org.Equals(org, StringComparison.OrdinalIgnoreCase)).ToList();
        if (forOrg.Count == 0) return null;

        // A "*" in the rule's product or file never matches, so a wildcard field cannot make a
        // match exact.
        var exact = forOrg.Where(s => p.Product != "*" && s.Product.Equals(p.Product, StringComparison.OrdinalIgnoreCase)
                                   || p.Binary != "*" && s.File.Equals(p.Binary, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count > 0) return new Match(exact.First(), "this product or file was seen before");

        // One known signer for this org is taken; with several, none is chosen.
        var signers = forOrg.GroupBy(s => s.Name + "|" + s.IssuerTbs).ToList();
        if (signers.Count == 1) return new Match(forOrg.First(), "the publisher has one known signer");
        reason = $"The signer database has {signers.Count} different signers for this publisher and none was seen for this product or file.";
        return null;
    }

    /// <summary>Fill in signers unknown rules still lack. Returns how many it set.</summary>
    public static int Apply(AppLockerImport import)
    {
        var set = 0;
        // Only allow rules still needing a signer are tried, and never one whose publisher is "*".
        foreach (var r in import.Rules.Where(r => r.Pub is { Allow: true } && r.Conversion == AppLockerConversion.NeedsSigner && r.Pub.Publisher != "*"))
        {
            var p = r.Pub!;
            // A partial wildcard such as "foo*.exe" is skipped: neither an exact match nor "any
            // file" applies.
            if (p.Binary.Contains('*') && p.Binary != "*") continue;
            if (p.Product.Contains('*') && p.Product != "*") continue;
            var m = Find(p, out var reason);
            // The reason is added once, so running Apply again does not repeat the note.
            if (m is null) { if (reason.Length > 0 && !r.Notes.Contains(reason)) r.Notes += "\n" + reason; continue; }
            AppLockerSignerResolver.ApplySigner(r, m.Signer.Name, m.Signer.IssuerTbs, m.Signer.Issuer,
                $"Signer taken from the signer database ({m.Why}; issuer {m.Signer.Issuer}). Anything signed by this publisher that matches the pins is allowed; confirm in audit mode.");
            set++;
        }
        return set;
    }
}
