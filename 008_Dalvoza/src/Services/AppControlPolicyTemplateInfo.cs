
/*
 * Keeps a fixed table of four WDAC policy presets, pairing each template enum value with display
 * text, an embedded resource name and a flag for base versus supplemental policy. `For` scans that
 * table for the matching enum value, and `ReadTemplate` then uses the entry's resource name to
 * load the XML. An enum value with no entry makes `For` throw `InvalidOperationException` from
 * `First`, so every new template value needs a row here.
 */
namespace Dalvoza.Services;

/// <summary>
/// Static metadata about each <see cref="AppControlPolicyTemplate"/> the wizard offers — name, embedded-
/// resource path, type (base vs supplemental), and a one-line plain-English description shown to the
/// user on the preset picker.
/// </summary>
public sealed class AppControlPolicyTemplateInfo
{
    /// <summary>
    /// This is the key `For` matches on, so each entry must carry a distinct value; with
    /// duplicates, `First` would only ever return the earlier row.
    /// </summary>
    public AppControlPolicyTemplate Template { get; init; }
    /// <summary>
    /// Text properties default to empty strings, so an entry that leaves one unset still yields a
    /// non-null value.
    /// </summary>
    public string DisplayName { get; init; } = "";
    public string ShortName { get; init; } = "";
    /// <summary>
    /// This must exactly match the assembly's manifest resource name. If it does not,
    /// `GetManifestResourceStream` returns null and `ReadTemplate` throws
    /// `InvalidOperationException` naming this value.
    /// </summary>
    public string ResourceName { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// This records whether the template is a base policy or a supplemental one that attaches to an
    /// already deployed base.
    /// </summary>
    public bool IsBasePolicy { get; init; }

    /// <summary>
    /// The array is built once, during static initialisation, and is exposed as a read-only list.
    /// Lookups walk it in order, so for four entries `For` does at most four comparisons.
    /// </summary>
    public static IReadOnlyList<AppControlPolicyTemplateInfo> All { get; } = new[]
    {
        new AppControlPolicyTemplateInfo
        {
            // This is the only entry with `IsBasePolicy` false. It adds rules to a deployed base
            // rather than standing alone, so a deployment also needs that base's GUID.
            Template       = AppControlPolicyTemplate.EmptySupplemental,
            DisplayName    = "Empty Supplemental (recommended for existing deployments)",
            ShortName      = "Empty Supplemental",
            ResourceName   = "Dalvoza.Resources.PolicyTemplates.Empty_Supplemental.xml",
            IsBasePolicy   = false,
            Description    = "Adds to a base policy you have already deployed. The base provides the core " +
                             "Windows trust (boot files, Microsoft signers, WHQL drivers); this supplemental " +
                             "only contributes the additional Allow rules generated from MDE Advanced Hunting. " +
                             "Set the BasePolicyID picker above to the GUID of your deployed base.",
        },
        new AppControlPolicyTemplateInfo
        {
            Template       = AppControlPolicyTemplate.DefaultWindows,
            DisplayName    = "Default Windows Mode (base policy)",
            ShortName      = "Default Windows",
            ResourceName   = "Dalvoza.Resources.PolicyTemplates.DefaultWindows_Audit.xml",
            IsBasePolicy   = true,
            Description    = "Authorises a fresh install of Windows, Microsoft Store apps, Microsoft 365 / " +
                             "OneDrive / Teams, and third-party WHQL Windows-Hardware-Compatible drivers. " +
                             "Choose this when you want the smallest trusted set and plan to add the rest via " +
                             "supplementals.",
        },
        new AppControlPolicyTemplateInfo
        {
            Template       = AppControlPolicyTemplate.AllowMicrosoft,
            DisplayName    = "Allow Microsoft Mode (base policy)",
            ShortName      = "Allow Microsoft",
            ResourceName   = "Dalvoza.Resources.PolicyTemplates.AllowMicrosoft.xml",
            IsBasePolicy   = true,
            Description    = "Default Windows trust plus ALL Microsoft-signed software (not just first-party " +
                             "OS binaries). Most practical default when most of the third-party software in " +
                             "scope is Microsoft-signed.",
        },
        new AppControlPolicyTemplateInfo
        {
            Template       = AppControlPolicyTemplate.SignedAndReputable,
            DisplayName    = "Signed and Reputable (ISG) Mode (base policy)",
            ShortName      = "Signed and Reputable",
            ResourceName   = "Dalvoza.Resources.PolicyTemplates.SignedReputable.xml",
            IsBasePolicy   = true,
            Description    = "Allow Microsoft trust plus files with a good reputation as judged by " +
                             "Microsoft Defender's Intelligent Security Graph. The most permissive of the " +
                             "three base templates - best when you're piloting WDAC and want minimum " +
                             "disruption to existing software.",
        },
    };

    /// <summary>Lookup info for one template value.</summary>
    public static AppControlPolicyTemplateInfo For(AppControlPolicyTemplate tpl) =>
        All.First(t => t.Template == tpl);
}
