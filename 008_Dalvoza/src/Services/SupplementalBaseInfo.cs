using System.IO;
using System.Xml.Linq;

namespace Dalvoza.Services;

/// <summary>
/// What a chosen policy file is. A supplemental policy can only be derived from a policy that
/// the Code Integrity policy *store* will accept as a base.
///
/// <para>The two fields that matter are not cosmetic. <c>PolicyID</c> becomes the
/// <c>BasePolicyID</c> every loosening rule is stamped with, and the
/// <c>Allow Supplemental Policies</c> switch on the base is what lets Code Integrity load one at
/// all. Read them wrong and a perfectly well-formed supplemental is refused, or - worse -
/// stamped against the wrong base and silently ignored.</para>
/// </summary>
public sealed class SupplementalBaseInfo
{
    public string PolicyId { get; init; } = "";
    public string Name { get; init; } = "";

    /// <summary>True if the base carries a <c>PolicyOptions</c> entry for <c>Enabled:Allow Supplemental Policies</c>.</summary>
    public bool AllowsSupplementals { get; init; }

    /// <summary>
    /// Reads <paramref name="path"/> as an App Control policy and returns what it is, or null and
    /// a <paramref name="problem"/> with the reason it cannot be used as a base.
    /// </summary>
    public static SupplementalBaseInfo? TryRead(string path, out string problem)
    {
        // Cleared up front so every early return and the catch leave a defined message; on success
        // it stays empty.
        problem = "";
        try
        {
            var doc  = XDocument.Load(path);
            var root = doc.Root;
            // The root is matched by local name only, so a policy with or without the schema
            // namespace is accepted alike.
            if (root is null || root.Name.LocalName != "SiPolicy")
            {
                problem = "That file is not an App Control policy.";
                return null;
            }

            // A missing PolicyType attribute casts to null and fails this test, so such a file is
            // read as a base rather than refused.
            if (string.Equals((string?)root.Attribute("PolicyType"),
                              "Supplemental Policy",
                              StringComparison.OrdinalIgnoreCase))
            {
                problem = "That file is itself a supplemental policy. Pick the base policy.";
                return null;
            }

            var id = LocalChild(root, "PolicyID");
            // Braces are trimmed before parsing, so "{GUID}" and a bare GUID are both accepted;
            // anything else is refused here.
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id.Trim('{', '}'), out _))
            {
                problem =
                    "That policy has no PolicyID, so it cannot be a base. Pick a policy that was " +
                    "built as an XML base policy.";
                return null;
            }

            // Searches every descendant, not only PolicyOptions, and compares the option text
            // case-insensitively after trimming.
            var allowsSupplementals = root.Descendants().Any(e =>
                e.Name.LocalName == "Option" &&
                e.Value.Trim().Equals("Enabled:Allow Supplemental Policies",
                                      StringComparison.OrdinalIgnoreCase));

            // The ID is normalised to upper-case, braced, hyphenated form; a lower-case "abc…"
            // without braces comes out as "{ABC…}".
            return new SupplementalBaseInfo
            {
                PolicyId            = "{" + Guid.Parse(id.Trim('{', '}')).ToString("D").ToUpperInvariant() + "}",
                Name                = (string?)root.Attribute("FriendlyName")
                                      ?? Path.GetFileNameWithoutExtension(path),
                AllowsSupplementals = allowsSupplementals
            };
        }
        catch (Exception ex)
        {
            // Any load or parse failure, including a missing file or malformed XML, becomes a null
            // result with the exception text.
            problem = "Could not read that policy: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Only direct children of the root are searched, and the first match wins if the element
    /// appears twice.
    /// </summary>
    private static string? LocalChild(XElement root, string name) =>
        root.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
}
