using System.Xml.Linq;
using Microsoft.Win32;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Writes Device Control policy rules and entries to the Defender Policy Manager registry configuration.
/// Requires elevation (Run as Administrator) since HKLM policy keys are protected.
///
/// ⚠️ ONLY works on the LOCAL machine. If the remote target selector is pointing at any
/// machine other than localhost, every write below is refused (returns false + a message)
/// instead of silently falling back to writing the local registry. Deploying policy to a
/// remote device is done through Intune/Group Policy, not from this app.
/// </summary>
public sealed class DeviceControlPolicyWriterService
{
    private const string PolicyManagerPath = @"SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager";

    /// <summary>Message shown whenever a policy write is attempted while the remote target selector is not on localhost.</summary>
    public const string RemoteWriteBlockedMessage =
        "Device Control policy changes can only be written to this machine. The current target is a remote machine, so the change was not saved. Set the target back to localhost to edit this machine's policy, or deploy the change to the remote device through Intune or Group Policy.";

    /// <summary>True when the device list in the tree view is scoped to another machine, in which case local registry writes would be wrong.</summary>
    private static bool IsRemoteTargetSelected() => Dalvoza.Services.RemoteTargetContext.IsRemote;

    public async Task<(bool success, string message)> UpdatePolicyRuleAsync(
        string ruleId,
        string name,
        IEnumerable<string> includedGroupIds,
        IEnumerable<string> excludedGroupIds,
        IReadOnlyList<EditablePolicyEntry> entries)
    {
        // Checked before any registry access, so a remote target never leads to a local write.
        if (IsRemoteTargetSelected())
            return (false, RemoteWriteBlockedMessage);

        // Registry and XML work runs on a thread-pool thread so the calling UI thread stays
        // responsive.
        return await Task.Run(() =>
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(PolicyManagerPath, writable: true);
                if (key is null)
                    return (false, "Failed to open registry key. Run as Administrator.");

                // An update never creates the value; at least one rule must already be stored.
                var existingXml = key.GetValue("PolicyRules") as string;
                if (string.IsNullOrWhiteSpace(existingXml))
                    return (false, "No policy rules found in registry.");

                var doc = XDocument.Parse(existingXml);
                // Only the first PolicyRule whose Id matches exactly, case included, is edited.
                var rule = doc.Descendants("PolicyRule")
                    .FirstOrDefault(r => r.Attribute("Id")?.Value == ruleId);

                if (rule is null)
                    return (false, $"Policy rule '{ruleId}' not found.");

                // Update name
                var nameElement = rule.Element("Name");
                if (nameElement is not null)
                    nameElement.Value = name;
                else
                    rule.AddFirst(new XElement("Name", name));

                // Update IncludedIdList
                rule.Element("IncludedIdList")?.Remove();
                var includeElem = new XElement("IncludedIdList");
                foreach (var groupId in includedGroupIds)
                    includeElem.Add(new XElement("GroupId", groupId));
                // Keeps the child order Name, IncludedIdList, then ExcludedIdList when present.
                var nameAnchor = rule.Element("Name");
                if (nameAnchor is not null)
                    nameAnchor.AddAfterSelf(includeElem);
                else
                    rule.AddFirst(includeElem);

                // Update ExcludedIdList
                rule.Element("ExcludedIdList")?.Remove();
                // Materialized once so the count check and the loop share one enumeration.
                var excludedList = excludedGroupIds.ToList();
                // An empty exclusion set omits the element rather than writing an empty list.
                if (excludedList.Count > 0)
                {
                    var excludeElem = new XElement("ExcludedIdList");
                    foreach (var groupId in excludedList)
                        excludeElem.Add(new XElement("GroupId", groupId));
                    includeElem.AddAfterSelf(excludeElem);
                }

                // Replace Entry elements
                rule.Elements("Entry").Remove();
                foreach (var entry in entries)
                {
                    // Existing entries keep their Id; new ones get a GUID wrapped in braces.
                    var entryId = string.IsNullOrWhiteSpace(entry.OriginalId)
                        ? $"{{{Guid.NewGuid():D}}}"
                        : entry.OriginalId;
                    // AccessLevel 0 to 3 picks one of four types; any other value is written as
                    // Allow.
                    var type = entry.AccessLevel switch
                    {
                        0 => "Allow",
                        1 => "Deny",
                        2 => "AuditAllowed",
                        3 => "AuditDenied",
                        _ => "Allow"
                    };
                    // Options is 2 for AuditAllowed and 3 for AuditDenied, otherwise 0; for
                    // example, level 1 gives Type Deny with Options 0.
                    var options = entry.AccessLevel switch
                    {
                        2 => 2,
                        3 => 3,
                        _ => 0
                    };

                    var entryElem = new XElement("Entry",
                        new XAttribute("Id", entryId),
                        new XElement("Type", type),
                        new XElement("AccessMask", entry.AccessMask.ToString()),
                        new XElement("Options", options.ToString()));

                    if (!string.IsNullOrWhiteSpace(entry.ComputerSid))
                        entryElem.Add(new XElement("ComputerSid", entry.ComputerSid));
                    if (!string.IsNullOrWhiteSpace(entry.UserSid))
                        entryElem.Add(new XElement("Sid", entry.UserSid));

                    rule.Add(entryElem);
                }

                // The whole PolicyRules value is replaced with the unformatted document.
                var newXml = doc.ToString(SaveOptions.DisableFormatting);
                key.SetValue("PolicyRules", newXml, RegistryValueKind.String);

                return (true, $"Policy '{name}' updated successfully. Entries: {entries.Count}");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "Access denied. Run as Administrator to modify device control policies.");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating policy: {ex.Message}");
            }
        });
    }

    public async Task<(bool success, string message)> CreatePolicyRuleAsync(
        string name,
        IEnumerable<string> includedGroupIds,
        IEnumerable<string> excludedGroupIds,
        IReadOnlyList<EditablePolicyEntry> entries)
    {
        if (IsRemoteTargetSelected())
            return (false, RemoteWriteBlockedMessage);

        return await Task.Run(() =>
        {
            try
            {
                // Open the 64-bit registry hive explicitly so this always writes the
                // native 64-bit Policy Manager key, even when this process is 32-bit.
                using var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                // Unlike the update path, this creates the Policy Manager key when it is missing.
                using var key = baseKey.CreateSubKey(PolicyManagerPath, writable: true);
                if (key is null)
                    return (false, "Failed to open registry key. Run as Administrator.");

                // Build new PolicyRule XML
                var newRuleXml = new XElement("PolicyRule",
                    new XAttribute("Id", $"{{{Guid.NewGuid():D}}}"),
                    new XElement("Name", name));

                // Add included groups
                var includeElem = new XElement("IncludedIdList");
                foreach (var groupId in includedGroupIds)
                    includeElem.Add(new XElement("GroupId", groupId));
                // IncludedIdList is always written, even when no group is given.
                newRuleXml.Add(includeElem);

                // Add excluded groups
                var excludedList = excludedGroupIds.ToList();
                if (excludedList.Count > 0)
                {
                    var excludeElem = new XElement("ExcludedIdList");
                    foreach (var groupId in excludedList)
                        excludeElem.Add(new XElement("GroupId", groupId));
                    newRuleXml.Add(excludeElem);
                }

                // Add entries
                foreach (var entry in entries)
                {
                    // New rules ignore OriginalId; every entry gets a fresh Id.
                    var entryId = $"{{{Guid.NewGuid():D}}}";
                    var type = entry.AccessLevel switch
                    {
                        0 => "Allow",
                        1 => "Deny",
                        2 => "AuditAllowed",
                        3 => "AuditDenied",
                        _ => "Allow"
                    };
                    var options = entry.AccessLevel switch
                    {
                        2 => 2,
                        3 => 3,
                        _ => 0
                    };

                    var entryElem = new XElement("Entry",
                        new XAttribute("Id", entryId),
                        new XElement("Type", type),
                        new XElement("AccessMask", entry.AccessMask.ToString()),
                        new XElement("Options", options.ToString()));

                    if (!string.IsNullOrWhiteSpace(entry.ComputerSid))
                        entryElem.Add(new XElement("ComputerSid", entry.ComputerSid));
                    if (!string.IsNullOrWhiteSpace(entry.UserSid))
                        entryElem.Add(new XElement("Sid", entry.UserSid));

                    newRuleXml.Add(entryElem);
                }

                // A missing value counts as empty, so the first rule also creates the root
                // element.
                var existingXml = key.GetValue("PolicyRules") as string ?? "";
                // The rule is spliced in as text, so existing content is kept byte for byte rather
                // than reparsed.
                var updatedXml = InsertIntoRootElement(existingXml, "PolicyRules", newRuleXml.ToString());

                key.SetValue("PolicyRules", updatedXml, RegistryValueKind.String);

                return (true, $"Policy '{name}' created successfully with {entries.Count} entry(ies).");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "Access denied. Run as Administrator to create device control policies.");
            }
            catch (Exception ex)
            {
                return (false, $"Error creating policy: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Appends newContent as the last child of the root. For example, an empty string gives
    /// "&lt;PolicyRules&gt;X&lt;/PolicyRules&gt;", and
    /// "&lt;PolicyRules&gt;&lt;A/&gt;&lt;/PolicyRules&gt;" gives
    /// "&lt;PolicyRules&gt;&lt;A/&gt;X&lt;/PolicyRules&gt;".
    /// </summary>
    private static string InsertIntoRootElement(string existingXml, string rootElementName, string newContent)
    {
        existingXml = existingXml?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(existingXml))
        {
            return $"<{rootElementName}>{newContent}</{rootElementName}>";
        }

        var openingTag = $"<{rootElementName}>";
        var closingTag = $"</{rootElementName}>";

        // Tags are matched ignoring case, and only a bare opening tag counts; a root carrying
        // attributes does not match.
        if (existingXml.StartsWith(openingTag, StringComparison.OrdinalIgnoreCase) &&
            existingXml.EndsWith(closingTag, StringComparison.OrdinalIgnoreCase))
        {
            // The closing tag is known to end the string, so its last occurrence is the insertion
            // point.
            var insertPoint = existingXml.LastIndexOf(closingTag, StringComparison.OrdinalIgnoreCase);
            return existingXml.Insert(insertPoint, newContent);
        }

        // Any other content is wrapped, together with the new rule, inside a fresh root element.
        return $"<{rootElementName}>{existingXml}{newContent}</{rootElementName}>";
    }
}
