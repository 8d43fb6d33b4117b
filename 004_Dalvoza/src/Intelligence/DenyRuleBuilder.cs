/*
 * Turns one observed event into a paste-ready WDAC deny fragment of one of four kinds: publisher
 * signer, file attributes, hash or folder path. Each builder writes guidance comments first, then
 * the rule elements. Every element ID gets a random eight-character suffix from ShortId, so
 * calling a builder twice for the same event gives different IDs. Text taken from the event goes
 * through Escape before it lands in an attribute. The fragments are not attached to any policy, so
 * the caller must paste them in and add the references the comments describe.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Intelligence
{
    /// <summary>
    /// Builds paste-ready WDAC deny fragments from a single observed event.
    /// </summary>
    public static class DenyRuleBuilder
    {
        /// <summary>
        /// The Signer holds an optional TBS CertRoot and an optional CertPublisher. The scoped
        /// branch returns early after closing the Signer itself, so the Signer is closed exactly
        /// once on either path.
        /// </summary>
        public static string BuildPublisherDenyXml(AdvancedHuntingEvent ev, bool scopeToProduct)
        {
            ArgumentNullException.ThrowIfNull(ev);

            // ID prefixes differ by builder: D for signers, A for attributes, H for hashes and P
            // for paths.
            string signerId = "ID_SIGNER_D_" + ShortId();
            var sb = new StringBuilder();
            sb.AppendLine("<!-- DENY by publisher. Paste under <Signers> in your sipolicy.xml. -->");
            sb.AppendLine("<!-- Then reference this signer from the matching <SigningScenario>/ -->");
            sb.AppendLine("<!-- <ProductSigners>/<DeniedSigners>. Referencing it from AllowedSigners -->");
            sb.AppendLine("<!-- instead produces a policy that deploys cleanly and denies nothing. -->");
            sb.AppendLine($"<Signer ID=\"{signerId}\" Name=\"{Escape(ev.IssuerName ?? "Unknown issuer")}\">");

            // When both the TBS hash and the publisher are blank, the Signer has no certificate
            // children at all.
            if (!string.IsNullOrWhiteSpace(ev.IssuerTBSHash))
            {
                sb.AppendLine($"  <CertRoot Type=\"TBS\" Value=\"{ev.IssuerTBSHash.ToUpperInvariant()}\" />");
            }

            if (!string.IsNullOrWhiteSpace(ev.PublisherName))
            {
                sb.AppendLine($"  <CertPublisher Value=\"{Escape(ev.PublisherName)}\" />");
            }

            // When ProductName is blank, scopeToProduct has no effect and the signer covers
            // everything the publisher signs.
            if (scopeToProduct && !string.IsNullOrWhiteSpace(ev.ProductName))
            {
                // The same attribId is used by the FileAttribRef inside the Signer and by the
                // FileAttrib element below, so the two must match.
                string attribId = "ID_FILEATTRIB_D_" + ShortId();
                sb.AppendLine($"  <FileAttribRef RuleID=\"{attribId}\" />");
                sb.AppendLine("</Signer>");
                sb.AppendLine();
                sb.AppendLine("<!-- Paired FileAttrib, which narrows the deny to this product only. -->");
                sb.AppendLine("<!-- Without it the rule denies every product this publisher signs. -->");
                sb.AppendLine($"<FileAttrib ID=\"{attribId}\" FriendlyName=\"{Escape(ev.ProductName)}\" ProductName=\"{Escape(ev.ProductName)}\" />");
                return sb.ToString();
            }

            sb.AppendLine("</Signer>");
            return sb.ToString();
        }

        public static string BuildFileAttributeDenyXml(AdvancedHuntingEvent ev)
        {
            ArgumentNullException.ThrowIfNull(ev);

            string ruleId = "ID_DENY_A_" + ShortId();
            var sb = new StringBuilder();
            sb.AppendLine("<!-- DENY by file attributes. Add under <FileRules>, then reference -->");
            sb.AppendLine($"<!-- {ruleId} from the matching SigningScenario via <FileRulesRef>. -->");
            // Append rather than AppendLine, because the optional attributes go on this same
            // element; the AppendLine at the end closes it.
            sb.Append($"<Deny ID=\"{ruleId}\" FriendlyName=\"Deny {Escape(ev.FileName ?? "file")} (attribute)\"");

            // Each attribute is optional. With all three blank, the rule carries only its ID,
            // FriendlyName and version bound.
            if (!string.IsNullOrWhiteSpace(ev.OriginalFileName))
            {
                sb.Append($" FileName=\"{Escape(ev.OriginalFileName)}\"");
            }

            if (!string.IsNullOrWhiteSpace(ev.ProductName))
            {
                sb.Append($" ProductName=\"{Escape(ev.ProductName)}\"");
            }

            if (!string.IsNullOrWhiteSpace(ev.FileDescription))
            {
                sb.Append($" FileDescription=\"{Escape(ev.FileDescription)}\"");
            }

            // On a deny the version bound acts as an upper limit, so the highest version makes the
            // deny match every version of the file.
            sb.AppendLine(" MinimumFileVersion=\"65535.65535.65535.65535\" />");
            return sb.ToString();
        }

        public static string BuildHashDenyXml(AdvancedHuntingEvent ev)
        {
            ArgumentNullException.ThrowIfNull(ev);

            var sb = new StringBuilder();
            sb.AppendLine("<!-- DENY by hash. Add under <FileRules> and reference each rule ID -->");
            sb.AppendLine("<!-- from the matching SigningScenario via <FileRulesRef>. -->");
            sb.AppendLine("<!-- Pins these exact bytes only: a rebuilt or updated binary will not match. -->");

            int written = 0;
            // HashesOf yields at most three values, and each becomes its own rule with its own ID.
            // For example, with SHA256 "ab", Authenticode "AB" and SHA1 "cd", the Authenticode
            // value is skipped as a case-insensitive duplicate, so two rules are written.
            foreach (var (algorithm, value) in HashesOf(ev))
            {
                string ruleId = "ID_DENY_H_" + ShortId();
                sb.AppendLine($"<Deny ID=\"{ruleId}\" FriendlyName=\"Deny {Escape(ev.FileName ?? "file")} ({algorithm})\" Hash=\"{value.ToUpperInvariant()}\" />");
                written++;
            }

            // The count tells an event with no usable hash apart from one that produced rules.
            if (written == 0)
            {
                sb.AppendLine("<!-- No usable hash was present on the source event. -->");
            }

            return sb.ToString();
        }

        public static string BuildPathDenyXml(AdvancedHuntingEvent ev)
        {
            ArgumentNullException.ThrowIfNull(ev);

            string ruleId = "ID_DENY_P_" + ShortId();
            // The folder is rewritten by the comparer service. The rule then adds \* so that
            // everything beneath the folder is denied.
            string folder = AppControlPolicyComparerService.BuildFleetPortableFilePath(ev.FolderPath);

            var sb = new StringBuilder();
            sb.AppendLine("<!-- DENY by path. Add under <FileRules> and reference from the -->");
            sb.AppendLine("<!-- matching SigningScenario via <FileRulesRef>. -->");
            sb.AppendLine("<!-- Weakest deny available: copying the file elsewhere defeats it. -->");
            sb.AppendLine($"<Deny ID=\"{ruleId}\" FriendlyName=\"Deny {Escape(ev.FileName ?? "file")} (path)\" FilePath=\"{Escape(folder)}\\*\" />");
            return sb.ToString();
        }

        /// <summary>
        /// Yields in a fixed order: SHA256, then Authenticode, then SHA1.
        /// </summary>
        private static IEnumerable<(string Algorithm, string Value)> HashesOf(AdvancedHuntingEvent ev)
        {
            if (!string.IsNullOrWhiteSpace(ev.SHA256))
            {
                yield return ("SHA256", ev.SHA256);
            }

            if (!string.IsNullOrWhiteSpace(ev.AuthenticodeHash) &&
                !string.Equals(ev.AuthenticodeHash, ev.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                yield return ("Authenticode", ev.AuthenticodeHash);
            }

            if (!string.IsNullOrWhiteSpace(ev.SHA1))
            {
                yield return ("SHA1", ev.SHA1);
            }
        }

        /// <summary>
        /// Takes the first eight hex digits of a dash-free GUID, in upper case.
        /// </summary>
        private static string ShortId() =>
            Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

        /// <summary>
        /// Null or empty input gives "". The &amp; is replaced first so the entities added
        /// afterwards are not escaped again. For example, a"&amp;b becomes a"&amp;amp;b and then
        /// a&amp;quot;&amp;amp;b.
        /// </summary>
        private static string Escape(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}
