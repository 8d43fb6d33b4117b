using System.Text.Json;
using System.Text.RegularExpressions;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Reads MCP server registrations from client configuration JSON and describes,
/// per server, WHERE the program comes from rather than what it is. Corporate
/// estates find "vendors" by executable path, so the actionable facts are the
/// runtime building blocks in the command (npx/uvx/docker/dotnet), package
/// names, container images and endpoint hosts — never the bare runtime binary,
/// which every MCP server shares.
///
/// Nothing here takes ownership of a configuration file or writes anywhere. The
/// parser is a pure function of the JSON so the semantics are legible and
/// testable; the callers own the file reads.
/// </summary>
internal static partial class AiMcpConfigReader
{
  private const int MaxText = 160;

  [GeneratedRegex("(?i)(ghp_|gho_|ghu_|ghs_|github_pat_)[A-Za-z0-9_]{16,}|sk-[A-Za-z0-9_\\-]{20,}|xox[abprs]-[A-Za-z0-9\\-]{10,}|AKIA[0-9A-Z]{16}|eyJ[A-Za-z0-9_\\-]{10,}\\.[A-Za-z0-9_\\-]{10,}|(token|key|secret|password|pwd)=\\S{6,}")]
  private static partial Regex SecretValue();

  [GeneratedRegex("(?i)(token|key|secret|password|passwd|pwd|credential|auth|authorization|pat)$")]
  private static partial Regex SensitiveName();

  [GeneratedRegex("^(\\$\\{?[A-Za-z_]|%[^%]+%|\\$\\{input:|\\$\\{env:)")]
  private static partial Regex Reference();

  internal static IReadOnlyList<AiMcpServer> ReadServers(string json, string client,
    string user, string scope, params string[] rootKeys)
  {
    var list = new List<AiMcpServer>();
    try
    {
      // Comments and trailing commas are accepted because client configuration files are often
      // hand-edited JSONC.
      using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
      {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
      });
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        return list;

      foreach (var key in rootKeys)
        AddFrom(doc.RootElement, key, client, user, scope, list);
    }
    catch (JsonException)
    {
      // An unreadable file contributes nothing; the caller records the agent.
    }
    return list;
  }

  /// <returns>Servers plus the project keys seen (used for names only; project
  /// contents are never expanded from scanned estates).</returns>
  internal static (IReadOnlyList<AiMcpServer> Servers, IReadOnlyList<string> Projects) ReadClaudeJson(
    string json, string user)
  {
    var list = new List<AiMcpServer>();
    var projects = new List<string>();
    try
    {
      // Without comment skipping a commented file throws and the whole file yields no servers.
      using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        return (list, projects);

      AddFrom(doc.RootElement, "mcpServers", "claude-code", user, "User", list);

      // Per-project registrations live under projects.<path>.mcpServers. The
      // keys are local filesystem paths, so they are counted and named but the
      // values of anything a project file might reference are never followed.
      if (doc.RootElement.TryGetProperty("projects", out var proj) && proj.ValueKind == JsonValueKind.Object)
        foreach (var project in proj.EnumerateObject())
        {
          projects.Add(project.Name);
          // Only the last path component names the scope, e.g. "C:\src\app\" becomes "Project:
          // app"; the full key goes only into the projects list.
          var leaf = Leaf(project.Name);
          if (project.Value.ValueKind == JsonValueKind.Object)
            AddFrom(project.Value, "mcpServers", "claude-code", user, $"Project: {leaf}", list);
        }
    }
    catch (JsonException)
    {
    }
    return (list, projects);
  }

  /// <summary>
  /// Approval configuration: the allow permission rules that gate shell and
  /// tool execution, and the bypass flags that switch every approval prompt off.
  /// </summary>
  internal static ApprovalSettings ReadApprovals(string json)
  {
    var allow = new List<string>();
    var bypass = false;
    try
    {
      using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        return FromRules(allow, false);

      // permissions.defaultMode = "bypassPermissions" disables every approval
      // prompt.
      if (doc.RootElement.TryGetProperty("permissions", out var perms)
          && perms.ValueKind == JsonValueKind.Object)
      {
        if (perms.TryGetProperty("allow", out var rules) && rules.ValueKind == JsonValueKind.Array)
          allow.AddRange(rules.EnumerateArray()
            .Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!));
        // GetString is called without a kind check, so a non-string defaultMode throws
        // InvalidOperationException, which the JsonException handler does not catch.
        if (perms.TryGetProperty("defaultMode", out var dm)
            && string.Equals(dm.GetString(), "bypassPermissions", StringComparison.OrdinalIgnoreCase))
          bypass = true;
      }
      // skipDangerousModePermissionPrompt is the older top-level spelling of
      // the same intent.
      if (doc.RootElement.TryGetProperty("skipDangerousModePermissionPrompt", out var sd)
          && sd.ValueKind == JsonValueKind.True)
        bypass = true;
    }
    catch (JsonException)
    {
    }
    return FromRules(allow, bypass);
  }

  internal sealed record ApprovalSettings
  {
    public int RuleCount { get; init; }
    public bool ShellApproved { get; init; }
    public bool PowerShellApproved { get; init; }
    public bool Unrestricted { get; init; }
    /// <summary>Server name → granted tools. A "*" entry means a whole-server
    /// grant (no tool suffix).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> McpTools { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
  }

  internal static ApprovalSettings FromRules(IReadOnlyList<string> rules, bool bypass)
  {
    // mcp__<server> grants every tool of the server; mcp__<server>__<tool>
    // grants one. Names are compared on a normalised form because clients
    // disagree about separators across versions.
    var byServer = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    foreach (var rule in rules.Where(r => r.StartsWith("mcp__", StringComparison.Ordinal)))
    {
      // Splitting at most into 3 keeps any further "__" inside the tool name: "mcp__fs__read__all"
      // gives server "fs" and tool "read__all". "mcp__" alone gives an empty server name.
      var parts = rule.Split("__", 3);
      if (parts.Length < 2) continue;
      var server = NormaliseName(parts[1]);
      if (!byServer.TryGetValue(server, out var tools)) byServer[server] = tools = [];
      tools.Add(parts.Length == 3 ? parts[2] : "*");
    }
    return new ApprovalSettings
    {
      RuleCount = rules.Count,
      ShellApproved = rules.Any(r => Is(r, "Bash")),
      PowerShellApproved = rules.Any(r => Is(r, "PowerShell")),
      Unrestricted = bypass || rules.Any(r => Unrestricted(r, "Bash") || Unrestricted(r, "PowerShell")),
      McpTools = byServer.ToDictionary(k => k.Key,
        k => (IReadOnlyList<string>)k.Value.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
        StringComparer.OrdinalIgnoreCase),
    };
  }

  /// <summary>Replaces every character other than an ASCII letter, digit,
  /// '-' or '_' with '_'.</summary>
  internal static string NormaliseName(string name) =>
    new(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

  private static void AddFrom(JsonElement parent, string key, string client, string user,
    string scope, List<AiMcpServer> list)
  {
    if (!parent.TryGetProperty(key, out var servers) || servers.ValueKind != JsonValueKind.Object)
      return;
    foreach (var server in servers.EnumerateObject())
    {
      if (server.Value.ValueKind != JsonValueKind.Object)
        continue;
      list.Add(Parse(server.Name, server.Value, client, user, scope));
    }
  }

  internal static AiMcpServer Parse(string name, JsonElement e, string client, string user, string scope)
  {
    // 'type' and 'transport' are interchangeable across clients; the absence
    // of a URL makes the server a local stdio one.
    var command = Str(e, "command");
    var args = e.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array
      ? a.EnumerateArray().Select(x =>
          x.ValueKind == JsonValueKind.String ? x.GetString() ?? string.Empty : x.ToString()).ToList()
      : [];
    // Str treats blank strings as absent, so an empty "url" falls through to "httpUrl" and then
    // "serverUrl".
    var rawUrl = Str(e, "url") ?? Str(e, "httpUrl") ?? Str(e, "serverUrl");
    var declared = (Str(e, "type") ?? Str(e, "transport") ?? string.Empty).ToLowerInvariant();
    // The declared type only chooses between sse and http; with no URL of any of the three
    // spellings the server is stdio whatever type says.
    var transport = rawUrl == null ? "stdio"
      : declared.Contains("sse", StringComparison.Ordinal) ? "sse" : "http";

    var (cleanArgs, argSecret) = RedactArguments(args);
    var (url, host, port, urlSecret) = SplitUrl(rawUrl);

    var envNames = new List<string>();
    var literal = false;
    if (e.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object)
      foreach (var variable in env.EnumerateObject())
      {
        envNames.Add(variable.Name);
        // Any single literal credential marks the whole server; env names are collected whether or
        // not their values are sensitive.
        literal |= HoldsLiteralSecret(variable.Name, variable.Value);
      }
    // Headers carry the credential for remote servers and are where a literal
    // bearer token most commonly hides.
    foreach (var headersKey in new[] { "headers", "http_headers" })
      if (e.TryGetProperty(headersKey, out var hdr) && hdr.ValueKind == JsonValueKind.Object)
        foreach (var header in hdr.EnumerateObject())
        {
          // Header names are prefixed so they cannot merge with an env variable of the same name
          // during case-insensitive de-duplication.
          envNames.Add($"header:{header.Name}");
          literal |= HoldsLiteralSecret(header.Name, header.Value);
        }

    var (origin, pinned) = Describe(command, args, host);
    var files = FilePaths(args);
    return new AiMcpServer
    {
      Name = Clip(name, 128),
      Client = client,
      User = user,
      Scope = Clip(scope, 128),
      Transport = transport,
      Origin = Clip(origin, 200),
      Command = command == null ? null : Clip(Path.GetFileName(command.Replace('/', '\\')), 128),
      Arguments = cleanArgs.Count == 0 ? null : Clip(string.Join(' ', cleanArgs), 400),
      ArgumentsHaveSecret = argSecret || urlSecret,
      Pinned = pinned,
      Url = url,
      Host = host,
      Port = port,
      EnvironmentNames = envNames.Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.OrdinalIgnoreCase).Take(30).ToList(),
      LiteralCredentials = literal,
      FilesystemPaths = files.Select(p => AppControlEvidenceOperationHandlers.RedactPath(p) ?? p).Take(10).ToList(),
      FilesystemAccess = files.Count == 0 ? "Unknown" : files.Any(IsBroad) ? "Broad" : "Scoped",
      Disabled = (e.TryGetProperty("disabled", out var d) && d.ValueKind == JsonValueKind.True)
        || (e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False),
    };
  }

  /// <summary>
  /// A filesystem root is broad when it grants the entire user profile or
  /// drive rather than a project or data directory: a bare home reference, a
  /// drive root, or a Users directory with no further component.
  /// </summary>
  internal static bool IsBroad(string path)
  {
    var n = path.Replace('/', '\\').TrimEnd('\\');
    if (n is "~" or "$HOME" or "%USERPROFILE%" or "${HOME}" or "")
      return true;
    // A bare drive designator such as "C:" (or "C:\" after the trailing separator is trimmed) is
    // the whole drive.
    if (n.Length == 2 && n[1] == ':')
      return true;
    // Parts index from the drive: "C:\Users" and "C:\Users\alice" are broad (2 and 3 parts),
    // "C:\Users\alice\src" is scoped (4 parts). The empty string case above also catches "\" and
    // "/" after trimming.
    var parts = n.Split('\\', StringSplitOptions.RemoveEmptyEntries);
    return parts.Length >= 2
      && parts[1].Equals("Users", StringComparison.OrdinalIgnoreCase)
      && parts.Length <= 3;
  }

  /// <summary>
  /// Arguments that plainly denote filesystem access: absolute Windows paths,
  /// home references, and drive roots, including the value half of a
  /// --root=… / --directory=… flag.
  /// </summary>
  private static List<string> FilePaths(IReadOnlyList<string> args)
  {
    var found = new List<string>();
    foreach (var arg in args)
    {
      // A flag value is split at '=' only when no ':' precedes it, so "--root=C:\data" yields
      // "C:\data" and is judged by its drive-letter prefix below, while "--root=~/x" yields "~/x".
      var value = arg.Contains('=', StringComparison.Ordinal) && (!arg.Contains(':', StringComparison.Ordinal)
        || arg.IndexOf('=', StringComparison.Ordinal) < arg.IndexOf(':', StringComparison.Ordinal))
        ? arg[(arg.IndexOf('=', StringComparison.Ordinal) + 1)..] : arg;
      value = value.Trim('"', '\'');
      if (value.Length < 1)
        continue;
      if (value == "~" || value.StartsWith("~/", StringComparison.Ordinal)
        || value.StartsWith("~\\", StringComparison.Ordinal)
        || value.StartsWith("%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("$HOME", StringComparison.Ordinal)
        || (value.Length >= 2 && char.IsAsciiLetter(value[0]) && value[1] == ':'))
        found.Add(value);
    }
    return found;
  }

  /// <summary>
  /// Turns a server's launch form into a source statement plus a pinned
  /// verdict. Pinning is deliberately generous about what counts: a digest,
  /// an explicit version or tag all qualify, while a bare package name with
  /// the runner's 'latest' default does not.
  /// </summary>
  private static (string? Origin, bool? Pinned) Describe(string? command, IReadOnlyList<string> args, string? host)
  {
    if (command is null)
      return (host is null ? "Unknown" : $"Remote service {host}", null);

    var lead = Path.GetFileNameWithoutExtension(command.Replace('/', '\\')).ToLowerInvariant();
    // The package is the first non-flag argument after the runner subcommand.
    var package = args.FirstOrDefault(x => !x.StartsWith('-')
      && !x.Equals("dlx", StringComparison.OrdinalIgnoreCase)
      && !x.Equals("exec", StringComparison.OrdinalIgnoreCase)
      && !x.Equals("run", StringComparison.OrdinalIgnoreCase));

    switch (lead)
    {
      case "npx" or "npm" or "pnpx" or "bunx" or "yarn" or "pnpm":
        if (package is null)
          return ("npm package (unnamed)", null);
        // Scoped packages carry their version after the last '@'. A package
        // with no version at all is treated as moving, which is the point of
        // the pinned test.
        var version = package.LastIndexOf('@');
        return ($"npm package {package}",
          version > 0 && !package.EndsWith("@latest", StringComparison.OrdinalIgnoreCase));
      case "uvx" or "pipx" or "uv":
        if (package is null)
          return ("Python package (unnamed)", null);
        // Pinned on either a "==" version specifier or a trailing "@version" after a non-leading
        // '@'.
        return ($"Python package {package}",
          package.Contains("==", StringComparison.Ordinal) || package.LastIndexOf('@') > 0);
      case "docker" or "podman":
        // The image is the first non-flag argument with a registry path or tag, so "run -i --rm
        // ghcr.io/x/y:1" yields "ghcr.io/x/y:1"; an untagged single-name image falls back to the
        // first non-flag argument.
        var image = args.Where(x => !x.StartsWith('-') && !x.Equals("run", StringComparison.OrdinalIgnoreCase))
          .FirstOrDefault(x => x.Contains('/', StringComparison.Ordinal) || x.Contains(':', StringComparison.Ordinal))
          ?? package;
        if (image is null)
          return ("Container", null);
        // A digest always pins; a tag pins unless it is ":latest". A registry host with a port and
        // no tag also contains ':' and is reported pinned.
        return ($"Container {image}",
          image.Contains("@sha256:", StringComparison.OrdinalIgnoreCase)
          || (image.Contains(':', StringComparison.Ordinal) && !image.EndsWith(":latest", StringComparison.OrdinalIgnoreCase)));
      case "dotnet" or "node" or "bun" or "deno" or "python" or "python3" or "java" or "cmd" or "powershell" or "pwsh"
        or "py":
        // A runtime launches a file; the file is the unit of trust.
        return (package is null ? $"Script run by {lead}" : $"Script {Path.GetFileName(package.Replace('/', '\\'))} run by {lead}", null);
      default:
        // A named local program: the executable is what would need changing,
        // so it is the origin.
        return ($"Local program {lead}", null);
    }
  }

  /// <summary>
  /// Removes credentials written directly into arguments — both 'name=value'
  /// forms and a value that follows a flag named like a secret.
  /// </summary>
  private static (List<string> Args, bool Secret) RedactArguments(IReadOnlyList<string> args)
  {
    var clean = new List<string>(args.Count);
    var secret = false;
    var redactNext = false;
    foreach (var arg in args)
    {
      // A flag such as "--token" marks the next argument for redaction only when that argument is
      // not itself a flag; "--api-key --verbose" leaves "--verbose" visible.
      if (redactNext && !arg.StartsWith('-'))
      {
        clean.Add("[redacted]");
        secret = true;
        redactNext = false;
        continue;
      }
      if (SecretValue().IsMatch(arg))
      {
        clean.Add("[redacted]");
        secret = true;
        redactNext = false;
        continue;
      }
      clean.Add(arg);
      // Flags written as "--token=abc123" are left to SecretValue on the next call rather than
      // this lookahead, so the '=' form never arms redactNext.
      redactNext = arg.StartsWith('-') && !arg.Contains('=', StringComparison.Ordinal)
        && SensitiveName().IsMatch(arg.TrimStart('-'));
    }
    return (clean, secret);
  }

  /// <summary>
  /// Strips userinfo and query from a remote endpoint, since a query string
  /// is where API keys are commonly placed.
  /// </summary>
  private static (string? Url, string? Host, int? Port, bool Secret) SplitUrl(string? raw)
  {
    if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri))
      return (null, null, null, false);
    // Credentials in userinfo or a secret-shaped query set the flag, and neither appears in the
    // rebuilt URL, which keeps only scheme, host, explicit port and path.
    var secret = !string.IsNullOrEmpty(uri.UserInfo) || SecretValue().IsMatch(uri.Query);
    var port = uri.IsDefaultPort ? (int?)null : uri.Port;
    return (Clip($"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? string.Empty : $":{uri.Port}")}{uri.AbsolutePath}", 256),
      uri.Host, port ?? (uri.Scheme == Uri.UriSchemeHttps ? 443 : 80), secret);
  }

  /// <summary>
  /// A value is a literal credential when it sits under a sensitive name
  /// (token/key/secret/password/auth) but is neither empty nor a templated
  /// reference to a credential held elsewhere.
  /// </summary>
  private static bool HoldsLiteralSecret(string name, JsonElement value)
  {
    if (value.ValueKind != JsonValueKind.String || !SensitiveName().IsMatch(name))
      return false;
    var text = value.GetString();
    // A value such as "${env:GITHUB_TOKEN}", "%API_KEY%" or "Bearer ${input:tok}" is a reference,
    // so only a non-blank value outside those templates counts as literal.
    return !string.IsNullOrWhiteSpace(text) && !Reference().IsMatch(text)
      && !text.StartsWith("Bearer ${", StringComparison.Ordinal);
  }

  private static string? Str(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
      ? v.GetString() : null;

  private static string Leaf(string path)
  {
    var t = path.Replace('/', '\\').TrimEnd('\\');
    var i = Path.GetFileName(t);
    // A path with no leaf after trimming, such as "C:\", is returned unchanged.
    return i is { Length: > 0 } ? i : path;
  }

  private static string? Clip(string? value, int max = 160) =>
    value is not null && value.Length > max ? value[..max] : value;

  internal static bool Is(string r, string name) =>
    r.Equals(name, StringComparison.OrdinalIgnoreCase)
    || r.StartsWith(name + "(", StringComparison.OrdinalIgnoreCase);

  internal static bool Unrestricted(string r, string name) =>
    r.Equals(name, StringComparison.OrdinalIgnoreCase)
    || r.Equals(name + "(*)", StringComparison.OrdinalIgnoreCase)
    || r.Equals(name + "(*:*)", StringComparison.OrdinalIgnoreCase);
}
