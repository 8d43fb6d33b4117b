namespace Dalvoza.Services;

using System;

/// <summary>
/// The <c>ShowPreviewFeatures</c> and <c>SharePointDecisionStoreEnabled</c> switches, read
/// through <see cref="PolicyKey"/>. Both default to off.
/// </summary>
public sealed class PreviewFeaturesService
{
    private const string ValueName = "ShowPreviewFeatures";

    /// <summary>Gates the SharePoint decision store.</summary>
    private const string SharePointDecisionStoreValueName = "SharePointDecisionStoreEnabled";

    /// <summary>
    /// Lazy construction means the switches are read once, on first access to Instance, and are
    /// never refreshed for the rest of the process.
    /// </summary>
    private static readonly Lazy<PreviewFeaturesService> _instance = new(Load);

    public static PreviewFeaturesService Instance => _instance.Value;
    public bool ShowPreviewFeatures { get; }
    public bool SharePointDecisionStoreEnabled { get; }

    private PreviewFeaturesService(bool showPreview, bool sharePointDecisionStore = false)
    {
        ShowPreviewFeatures = showPreview;
        SharePointDecisionStoreEnabled = sharePointDecisionStore;
    }

    /// <summary>
    /// Reads the switches. Reading must not break startup, so any failure is interpreted as off.
    /// </summary>
    public static PreviewFeaturesService Load()
    {
        try
        {
            // Any exception from opening the key or reading a value falls through to the catch
            // below, and then both switches are off.
            using var key = PolicyKey.Open();
            return new PreviewFeaturesService(
                IsOn(key.GetValue(ValueName)),
                IsOn(key.GetValue(SharePointDecisionStoreValueName)));
        }
        catch
        {
            // The SharePoint switch takes its default here, so both switches are off together.
            return new PreviewFeaturesService(false);
        }
    }

    // A permissive reader: a DWORD, a QWORD or a decimal string counts as on when non-zero.
    // Unrecognised content and formats count as off (fail closed).
    private static bool IsOn(object? raw) => raw switch
    {
        int i => i != 0,
        long l => l != 0,
        string s => int.TryParse(s, out var n) && n != 0,
        _ => false,
    };
}
