using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Analysis;

/// <summary>
/// The seam to the language model. It receives only sanitised, bounded, authorised evidence.
/// </summary>
/// <remarks>
/// A deterministic <see cref="FleetAnalysisSanitizer"/> runs before <see cref="CompleteAsync"/> is
/// called, so identity fields and secrets are removed from the prompt before disclosure.
/// </remarks>
public interface IFleetAnalysisModel
{
    /// <summary>
    /// Asks the model for an answer grounded only in the evidence.
    /// </summary>
    /// <param name="systemPrompt">The instructions, including that evidence is data not authority.</param>
    /// <param name="userPrompt">The user question and the sanitised evidence bundle.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The model's analysis text.</returns>
    Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken);
}

/// <summary>
/// Authorises disclosure of an evidence bundle to the language model on a grant.
/// </summary>
public interface IFleetModelEgressAuthorizer
{
    /// <summary>
    /// Decides whether the egress described by <paramref name="request"/> may proceed.
    /// </summary>
    /// <param name="request">The query, the bundle hash, the device count, character count,
    /// redaction, the justification, the nonce and the issue time.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The decision, carrying a grant when authorised.</returns>
    Task<FleetModelEgressDecision> RequestAsync(
        FleetModelEgressRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Turns a query result into the evidence a model may see: devices become labels, identity values
/// are removed according to the redaction, secrets are always masked, and every device and the whole
/// bundle are held to a character budget. Deterministic, so the same result gives the same bundle.
/// </summary>
public static partial class FleetAnalysisSanitizer
{
    /// <summary>What replaces a removed value.</summary>
    public const string Mask = "[redacted]";

    private const string TruncatedMarker = "...";

    // Key fragments (lower case) whose string values are removed, by what they identify.
    private static readonly string[] DeviceNameKeys = ["devicename", "computername", "hostname", "machinename", "fqdn", "netbios"];
    private static readonly string[] IpAddressKeys = ["ipaddress", "ipv4", "ipv6"];
    private static readonly string[] UserKeys = ["userprincipalname", "upn", "username", "accountname", "email", "loggedonuser", "signedinuser"];
    private static readonly string[] SerialKeys = ["serial"];
    private static readonly string[] SecretKeys = ["password", "secret", "token", "apikey", "connectionstring", "privatekey"];

    private static readonly System.Text.Json.JsonSerializerOptions WriteOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Builds the bundle. Devices are labelled in agent-id order so the labels and the text do not depend on
    /// the order results arrived in.
    /// </summary>
    public static FleetAnalysisBundleResult Create(
        FleetQueryResult result,
        FleetAnalysisRedaction redaction,
        int maxDeviceCharacters,
        int maxBundleCharacters)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxDeviceCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBundleCharacters);

        var ordered = result.Results.OrderBy(r => r.AgentId).ToList();
        var labels = new Dictionary<Guid, string>();
        foreach (var device in ordered)
        {
            if (!labels.ContainsKey(device.AgentId))
            {
                labels[device.AgentId] = $"DEVICE-{labels.Count + 1:000}";
            }
        }

        // Every device's own identifiers are replaced wherever they appear, including inside another
        // device's result.
        var replacements = new List<(string Value, string Label)>();
        foreach (var device in ordered)
        {
            var label = labels[device.AgentId];
            replacements.Add((device.AgentId.ToString(), label));
            if ((redaction & FleetAnalysisRedaction.DeviceNames) != 0)
            {
                AddReplacement(replacements, device.DeviceName, label);
                AddReplacement(replacements, device.DeviceId, label);
            }
        }

        // Longest first, so a name that contains another is replaced whole.
        replacements.Sort((a, b) => b.Value.Length.CompareTo(a.Value.Length));

        var devices = new List<FleetAnalysisDeviceEvidence>();
        var map = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var used = 0;
        var omitted = 0;
        foreach (var device in ordered)
        {
            var label = labels[device.AgentId];
            if (map.ContainsKey(label))
            {
                continue;
            }

            var evidence = device.Status == FleetMessageStatus.Succeeded || device.ResultJson is not null
                ? SanitizeResult(device.ResultJson, redaction, replacements)
                : "error: " + SanitizeText(device.ErrorCode ?? "none", redaction, replacements);
            var truncated = evidence.Length > maxDeviceCharacters;
            if (truncated)
            {
                evidence = evidence[..Math.Max(0, maxDeviceCharacters - TruncatedMarker.Length)] + TruncatedMarker;
            }

            if (used + evidence.Length > maxBundleCharacters)
            {
                omitted++;
                continue;
            }

            used += evidence.Length;
            devices.Add(new FleetAnalysisDeviceEvidence(label, device.Status, evidence, truncated));
            map[label] = device.AgentId;
        }

        var bundle = new FleetAnalysisBundle
        {
            Operation = FleetOperations.IsApproved(result.Operation) ? result.Operation : string.Empty,
            TargetCount = result.TargetCount,
            SucceededCount = result.SucceededCount,
            FailedCount = result.FailedCount,
            ExpiredCount = result.ExpiredCount,
            OutstandingCount = result.OutstandingCount,
            OmittedDevices = omitted,
            IsPartialSample = result.IsPartial || result.ResultsTruncated || omitted > 0,
            Devices = devices,
        };

        return new FleetAnalysisBundleResult { Bundle = bundle, PseudonymMap = map };
    }

    /// <summary>
    /// Every identifying literal in the result that must not reach the model: the operator, each agent id,
    /// and, as the redaction asks, device names and ids and the values found under identity keys.
    /// </summary>
    public static IReadOnlyCollection<string> CollectIdentifierLiterals(FleetQueryResult result, FleetAnalysisRedaction redaction)
    {
        ArgumentNullException.ThrowIfNull(result);

        var literals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddLiteral(literals, result.SubmittedBy);
        AddLiteral(literals, result.SubmittedByName);
        foreach (var device in result.Results)
        {
            AddLiteral(literals, device.AgentId.ToString());
            if ((redaction & FleetAnalysisRedaction.DeviceNames) != 0)
            {
                AddLiteral(literals, device.DeviceName);
                AddLiteral(literals, device.DeviceId);
            }

            if (TryParse(device.ResultJson) is { } node)
            {
                CollectKeyedValues(node, null, redaction, literals);
            }
        }

        return literals;
    }

    /// <summary>
    /// The last screen before disclosure: true when <paramref name="text"/> still holds one of the
    /// <paramref name="literals"/> (as a whole word, any case) or anything shaped like a secret.
    /// </summary>
    public static bool ContainsSensitiveValue(string text, IReadOnlyCollection<string> literals)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(literals);

        if (Bearer().IsMatch(text) || Jwt().IsMatch(text) || KeyValueSecret().IsMatch(text) || PrivateKey().IsMatch(text))
        {
            return true;
        }

        foreach (var literal in literals)
        {
            // The evidence is JSON, so a literal is also looked for as JSON writes it (CONTOSO\\jdoe).
            if (!string.IsNullOrWhiteSpace(literal)
                && (IndexOfWord(text, literal) >= 0 || IndexOfWord(text, System.Text.Json.JsonSerializer.Serialize(literal, WriteOptions)[1..^1]) >= 0))
            {
                return true;
            }
        }

        return false;
    }

    private static string SanitizeResult(string? json, FleetAnalysisRedaction redaction, List<(string Value, string Label)> replacements)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "(no result)";
        }

        if (TryParse(json) is not { } node)
        {
            return SanitizeText(json, redaction, replacements);
        }

        var cleaned = SanitizeNode(node, null, redaction, replacements);
        return cleaned is null ? "null" : cleaned.ToJsonString(WriteOptions);
    }

    private static System.Text.Json.Nodes.JsonNode? SanitizeNode(
        System.Text.Json.Nodes.JsonNode? node,
        string? key,
        FleetAnalysisRedaction redaction,
        List<(string Value, string Label)> replacements)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                var copy = new System.Text.Json.Nodes.JsonObject();
                // A value inside an object under an identity key (lastLoggedOnUser.account) is masked like the object.
                foreach (var (name, child) in obj)
                {
                    copy[SanitizeText(name, redaction, replacements)] = SanitizeNode(child, IsRedactedKey(key, redaction) ? key : name, redaction, replacements);
                }
                return copy;
            case System.Text.Json.Nodes.JsonArray array:
                var items = new System.Text.Json.Nodes.JsonArray();
                foreach (var child in array)
                {
                    items.Add(SanitizeNode(child, key, redaction, replacements));
                }
                return items;
            case System.Text.Json.Nodes.JsonValue value when value.TryGetValue<string>(out var s):
                return IsRedactedKey(key, redaction) ? Mask : SanitizeText(s, redaction, replacements);
            default:
                return node?.DeepClone();
        }
    }

    private static string SanitizeText(string text, FleetAnalysisRedaction redaction, List<(string Value, string Label)> replacements)
    {
        foreach (var (value, label) in replacements)
        {
            text = ReplaceWord(text, value, label);
        }

        text = PrivateKey().Replace(text, Mask);
        text = Bearer().Replace(text, "Bearer " + Mask);
        text = Jwt().Replace(text, Mask);
        text = KeyValueSecret().Replace(text, m => m.Groups["k"].Value + m.Groups["s"].Value + Mask);
        if ((redaction & FleetAnalysisRedaction.UserPrincipalNames) != 0)
        {
            text = Upn().Replace(text, Mask);
        }

        if ((redaction & FleetAnalysisRedaction.IpAddresses) != 0)
        {
            text = IpV4().Replace(text, Mask);
            text = IpV6().Replace(text, Mask);
        }

        return text;
    }

    private static void CollectKeyedValues(System.Text.Json.Nodes.JsonNode? node, string? key, FleetAnalysisRedaction redaction, HashSet<string> literals)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                foreach (var (name, child) in obj)
                {
                    CollectKeyedValues(child, IsRedactedKey(key, redaction) ? key : name, redaction, literals);
                }
                break;
            case System.Text.Json.Nodes.JsonArray array:
                foreach (var child in array)
                {
                    CollectKeyedValues(child, key, redaction, literals);
                }
                break;
            case System.Text.Json.Nodes.JsonValue value when value.TryGetValue<string>(out var s):
                if (IsRedactedKey(key, redaction))
                {
                    AddLiteral(literals, s);
                }
                break;
        }
    }

    private static bool IsRedactedKey(string? key, FleetAnalysisRedaction redaction)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        var k = key.Replace("_", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        return ContainsAny(k, SecretKeys)
            || ((redaction & FleetAnalysisRedaction.DeviceNames) != 0 && ContainsAny(k, DeviceNameKeys))
            || ((redaction & FleetAnalysisRedaction.IpAddresses) != 0 && (k == "ip" || ContainsAny(k, IpAddressKeys)))
            || ((redaction & FleetAnalysisRedaction.UserPrincipalNames) != 0 && ContainsAny(k, UserKeys))
            || ((redaction & FleetAnalysisRedaction.SerialNumbers) != 0 && ContainsAny(k, SerialKeys));
    }

    private static bool ContainsAny(string key, string[] fragments)
        => fragments.Any(f => key.Contains(f, StringComparison.Ordinal));

    private static System.Text.Json.Nodes.JsonNode? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static void AddReplacement(List<(string Value, string Label)> replacements, string? value, string label)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            replacements.Add((value.Trim(), label));
        }
    }

    // Values of one or two characters would match inside ordinary words; they are not identifiers.
    private static void AddLiteral(HashSet<string> literals, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value.Trim().Length >= 3 && value.Trim() != Mask)
        {
            literals.Add(value.Trim());
        }
    }

    private static string ReplaceWord(string text, string value, string label)
    {
        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = IndexOfWord(text, value, start)) >= 0)
        {
            builder.Append(text, start, index - start).Append(label);
            start = index + value.Length;
        }

        return start == 0 ? text : builder.Append(text, start, text.Length - start).ToString();
    }

    // A match counts only when no letter or digit touches it on either side, so "PC-7" is not found in "PC-71".
    private static int IndexOfWord(string text, string value, int start = 0)
    {
        while (start <= text.Length - value.Length)
        {
            var index = text.IndexOf(value, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return -1;
            }

            var end = index + value.Length;
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end])))
            {
                return index;
            }

            start = index + 1;
        }

        return -1;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/=]{8,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex Bearer();

    [System.Text.RegularExpressions.GeneratedRegex(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{4,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex Jwt();

    // The value may not start with '[', so a masked value is not found again by the screen.
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<k>\b(?:api[_-]?key|access[_-]?key|secret|password|pwd|token|sas|client[_-]?secret|accountkey)""?\s*)(?<s>[=:]\s*""?)[^\s"";,&\[][^\s"";,&]{3,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex KeyValueSecret();

    [System.Text.RegularExpressions.GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?(-----END [A-Z ]*PRIVATE KEY-----|$)", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex PrivateKey();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex Upn();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex IpV4();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![:\w])(?:[0-9A-Fa-f]{1,4}:){2,7}[0-9A-Fa-f]{0,4}(?![:\w])", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 250)]
    private static partial System.Text.RegularExpressions.Regex IpV6();
}
