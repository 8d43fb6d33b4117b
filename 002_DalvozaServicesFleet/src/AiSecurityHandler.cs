namespace Dalvoza.Services.Fleet;

using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

using Evidence = AppControlEvidenceOperationHandlers;

/// <summary>
/// Inventories the AI tooling on the computer itself (version 3.9.0) - the MCP servers each coding agent has been
/// given, the permissions and approvals those agents pre-accepted, the extensions that open files inside an editor,
/// the local model runtimes and the models on disk, and what is listening on the machine.
///
/// Every other check in this product is about one of the products, pointed outward. How those products are
/// configured and running on this machine is the part no outside tool can see, and it is where the real exposure of
/// an AI workstation actually lives.
///
/// The privileged pass (SYSTEM) sees every profile on the machine, which is what gives this feature its basis: an AI
/// server registered by one user is still something that machine runs and is still reachable.
/// </summary>
internal sealed class AiSecurityHandler : IFleetOperationHandler
{
	private static readonly TimeSpan CollectionTimeout = TimeSpan.FromSeconds(50);

	private static readonly string[] SkippedProfiles =
		["Public", "Default", "Default User", "All Users", "WDAGUtilityAccount"];

	private enum ProductClass { Agent, ChatApp, Runtime }

	private sealed record Product(
		string Key,
		string Name,
		string Kind,
		string[] Markers,
		string[] Programs,
		ProductClass Class);

	// What is installed, and what kind of tool it is.
	private static readonly Product[] Products =
	[
		new("claude-code", "Claude Code", "AI Coding Agent",
			[@".claude", @".claude.json"],
			[@".local\bin\claude.exe", @"AppData\Roaming\npm\claude.cmd"],
			ProductClass.Agent),
		new("claude-desktop", "Claude Desktop", "AI Desktop App",
			[@"AppData\Roaming\Claude"],
			[@"AppData\Local\AnthropicClaude\claude.exe", @"AppData\Local\Programs\Claude\Claude.exe"],
			ProductClass.ChatApp),
		new("cursor", "Cursor", "AI IDE",
			[@".cursor"],
			[@"AppData\Local\Programs\cursor\Cursor.exe"],
			ProductClass.Agent),
		new("windsurf", "Windsurf", "AI IDE",
			[@".codeium\windsurf"],
			[@"AppData\Local\Programs\Windsurf\Windsurf.exe"],
			ProductClass.Agent),
		new("gemini-cli", "Gemini CLI", "AI Coding Agent",
			[@".gemini"],
			[@"AppData\Roaming\npm\gemini.cmd"],
			ProductClass.Agent),
		new("codex-cli", "Codex CLI", "AI Coding Agent",
			[@".codex"],
			[@"AppData\Roaming\npm\codex.cmd"],
			ProductClass.Agent),
		new("copilot-cli", "GitHub Copilot CLI", "AI Coding Agent",
			[@".copilot"],
			[@"AppData\Roaming\npm\copilot.cmd"],
			ProductClass.Agent),
		new("vscode-mcp", "VS Code MCP client", "AI IDE",
			[@"AppData\Roaming\Code\User\mcp.json"],
			[@"AppData\Local\Programs\Microsoft VS Code\Code.exe"],
			ProductClass.ChatApp),
		new("ollama", "Ollama", "Local LLM Runtime",
			[@".ollama", @"AppData\Local\Programs\Ollama"],
			[@"AppData\Local\Programs\Ollama\ollama.exe"],
			ProductClass.Runtime),
		new("lm-studio", "LM Studio", "Local LLM Runtime",
			[@".lmstudio", @".cache\lm-studio"],
			[@"AppData\Local\Programs\LM Studio\LM Studio.exe"],
			ProductClass.Runtime),
		new("gpt4all", "GPT4All", "Local LLM Runtime",
			[@"AppData\Local\nomic.ai\GPT4All"],
			[@"AppData\Local\nomic.ai\GPT4All\bin\chat.exe"],
			ProductClass.Runtime),
	];

	private static readonly (string Prefix, string Name)[] Extensions =
	[
		("github.copilot", "GitHub Copilot"), ("continue.continue", "Continue"), ("saoudrizwan.claude-dev", "Cline"),
		("rooveterinaryinc.roo-cline", "Roo Code"), ("codeium.codeium", "Codeium"),
		("tabnine.tabnine-vscode", "Tabnine"), ("anthropic.claude-code", "Claude Code extension"),
		("openai.chatgpt", "ChatGPT extension"), ("amazonwebservices.amazon-q-vscode", "Amazon Q"),
		("sourcegraph.cody-ai", "Cody"),
	];

	private const long MaxConfigBytes = 2 * 1024 * 1024;
	private const long MaxHashBytes = 64L * 1024 * 1024;

	private static readonly (int Port, string Name)[] KnownPorts =
	[
		(11434, "Ollama"), (1234, "LM Studio"), (4891, "GPT4All"), (6274, "MCP Inspector"), (6277, "MCP Inspector proxy"),
	];

	public string Operation => "GetAiSecurity";

	public static AiSecurityHandler Create() => new();

	public async Task<string> ExecuteAsync(CancellationToken cancellationToken)
	{
		// The inner loop checks CollectionTimeout itself and sets Truncated; the extra three
		// seconds let it finish and return partial results before WaitAsync abandons the task with
		// a TimeoutException.
		AiSecurityResult result = await Task.Run(() => Collect(ProfileRoot(), cancellationToken), cancellationToken)
			.WaitAsync(CollectionTimeout + TimeSpan.FromSeconds(3), cancellationToken)
			.ConfigureAwait(false);

		return JsonSerializer.Serialize(result, FleetJson.Options);
	}

	private static string ProfileRoot() =>
		Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");

	// Internal and parameterised on the root so the tests can drive it without running as SYSTEM.
	internal static AiSecurityResult Collect(string usersRoot, CancellationToken cancellationToken)
	{
		Stopwatch watch = Stopwatch.StartNew();
		List<AiAsset> assets = [];
		List<AiMcpServer> servers = [];
		List<AiModelFile> models = [];
		List<AiSensitiveResource> resources = [];
		bool truncated = false;

		// Product binaries are the same on every account, so each one is hashed once per scan.
		Dictionary<string, (string? Version, string? Sha256, string? Signer)> fileCache = new(StringComparer.OrdinalIgnoreCase);

		string[] profiles;
		try
		{
			profiles = Directory.Exists(usersRoot) ? Directory.GetDirectories(usersRoot) : [];
		}
		catch (Exception)
		{
			profiles = [];
		}

		// Skipped names and names starting with "defaultuser" are system or template profiles, not
		// accounts. At most 50 profiles are read, and which 50 follows the directory order.
		foreach (string profile in profiles.Where(p =>
			         !SkippedProfiles.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
			         && !Path.GetFileName(p).StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase)).Take(50))
		{
			cancellationToken.ThrowIfCancellationRequested();

			// The time limit is checked only between profiles, so one slow profile can run past
			// it; the next one is then not started.
			if (watch.Elapsed > CollectionTimeout)
			{
				truncated = true;
				break;
			}

			string user = Path.GetFileName(profile);
			(List<AiAsset> userAssets, List<AiMcpServer> userServers, List<AiModelFile> userModels, List<AiSensitiveResource> userResources)
				= ReadProfile(profile, user, fileCache, cancellationToken);

			assets.AddRange(userAssets);
			servers.AddRange(userServers);
			models.AddRange(userModels);
			resources.AddRange(userResources);
		}

		// Truncated is set from the uncapped counts, so a result that is cut below is always
		// flagged. Resources are capped at 150 without setting the flag.
		truncated |= assets.Count > 60 || servers.Count > 100 || models.Count > 100;

		return new AiSecurityResult
		{
			Available = true,
			Assets = assets.Take(60).ToList(),
			McpServers = servers.Take(100).ToList(),
			Models = models.Take(100).ToList(),
			Listeners = Listeners(servers),
			Resources = resources.Take(150).ToList(),
			Truncated = truncated,
		};
	}

	private static (List<AiAsset> Assets, List<AiMcpServer> Servers, List<AiModelFile> Models, List<AiSensitiveResource> Resources) ReadProfile(
		string profile, string user, Dictionary<string, (string? Version, string? Sha256, string? Signer)> fileCache, CancellationToken cancellationToken)
	{
		List<AiMcpServer> servers = [];
		List<string> projectPaths = [];
		List<AiMcpConfigReader.ApprovalSettings> approvals = [];

		// Claude Code keeps its MCP list and the project paths in one file.
		string? claudeJson = ReadText(Path.Combine(profile, ".claude.json"));
		if (claudeJson is not null)
		{
			(IReadOnlyList<AiMcpServer> ReadUserServers, IReadOnlyList<string> ReadPaths) = AiMcpConfigReader.ReadClaudeJson(claudeJson, user);
			servers.AddRange(ReadUserServers);
			projectPaths.AddRange(ReadPaths);
		}

		// Approvals live beside the agent and decide what it does without being asked. Both settings files are read
		// because a permission written into either still applies to the account.
		foreach (string file in new[] { "settings.json", "settings.local.json" })
		{
			string? text = ReadText(Path.Combine(profile, ".claude", file));
			if (text is not null)
				approvals.Add(AiMcpConfigReader.ReadApprovals(text));
		}

		// The desktop, IDE, and CLI clients each keep their own list.
		AddFile(servers, Path.Combine(profile, @"AppData\Roaming\Claude\claude_desktop_config.json"),
			"claude-desktop", user, "mcpServers");
		AddFile(servers, Path.Combine(profile, @".cursor\mcp.json"), "cursor", user, "mcpServers");
		AddFile(servers, Path.Combine(profile, @".codeium\windsurf\mcp_config.json"), "windsurf", user, "mcpServers");
		AddFile(servers, Path.Combine(profile, @".gemini\settings.json"), "gemini-cli", user, "mcpServers");
		AddFile(servers, Path.Combine(profile, @".copilot\mcp-config.json"), "copilot-cli", user, "mcpServers", "servers");
		AddFile(servers, Path.Combine(profile, @"AppData\Roaming\Code\User\mcp.json"), "vscode-mcp", user, "servers", "mcpServers");

		// Per-project configurations. These carry environment secrets into whatever touches the checkout.
		List<AiSensitiveResource> resources = [];
		// The trailing separator keeps a sibling such as "C:\Users\ann2" from matching the prefix
		// of "C:\Users\ann". The profile folder itself is let through by the equality test below.
		string profilePrefix = profile.TrimEnd('\\') + "\\";
		foreach (string recorded in projectPaths.Distinct(StringComparer.OrdinalIgnoreCase).Take(40))
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Recorded paths may use forward slashes; they are turned into backslashes before the
			// prefix test so both spellings compare alike.
			string project = recorded.Replace('/', '\\');

			// The project paths are read out of a file on this machine, but the agent wrote that file. Only a path
			// inside this profile is followed, so a crafted entry cannot have something else treated as a checkout.
			bool insideProfile = project.StartsWith(profilePrefix, StringComparison.OrdinalIgnoreCase)
			                     || string.Equals(project.TrimEnd('\\'), profile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
			// The containment test is on the text of the path, so a ".." segment inside it is
			// compared as written.
			if (!Directory.Exists(project) || !insideProfile)
				continue;

			// Only the folder name is reported, so the full project path under the profile never
			// leaves the device.
			string label = Path.GetFileName(project.TrimEnd('\\'));
			string? text = ReadText(Path.Combine(project, ".mcp.json"));
			if (text is not null)
			{
				servers.AddRange(AiMcpConfigReader.ReadServers(text, "claude-code", user, "Project: " + label, "mcpServers"));
			}

			if (File.Exists(Path.Combine(project, ".env")))
				resources.Add(new AiSensitiveResource { User = user, Kind = ".env file", Location = label });

			if (Directory.Exists(Path.Combine(project, ".git")))
				resources.Add(new AiSensitiveResource { User = user, Kind = "Source repository", Location = label });
		}

		// Standing credentials the products above - and anything they wrote or were hijacked into - will read.
		resources.AddRange(Credentials(profile, user));

		// A configured server names only a command. It is resolved to the binary that would run, which is then hashed
		// and its signer read, and the approvals the user granted its tools are attached.
		List<AiMcpServer> resolved = servers
			.Select(s => Resolve(s, profile, fileCache))
			.Select(s => Attach(s, approvals))
			.ToList();

		List<AiAsset> assets = [];
		// Approvals are kept apart from the merged value because Merge of an empty list still
		// returns a settings object with zero counts; this flag tells "no settings file" from
		// "settings with nothing approved".
		bool approved = approvals.Count > 0;
		AiMcpConfigReader.ApprovalSettings merged = Merge(approvals);

		foreach (Product product in Products)
		{
			// A product counts as present when a marker exists or when any configured server names
			// it as its client, so a config read under another product's key still produces an
			// asset.
			if (!product.Markers.Any(m => File.Exists(Path.Combine(profile, m)) || Directory.Exists(Path.Combine(profile, m)))
			    && !resolved.Any(s => s.Client == product.Key))
			    continue;

			// Disabled servers are left out of the asset's reach, but they stay in the reported
			// server list.
			assets.Add(BuildAsset(product, profile, user, resolved.Where(s => s.Client == product.Key && !s.Disabled).ToList(),
				product.Key == "claude-code" && approved ? merged : null, fileCache));
		}

		foreach (string name in ExtensionNames(profile))
		{
			assets.Add(new AiAsset
			{
				Key = "vscode-ext:" + name.ToLowerInvariant().Replace(' ', '-'),
				Name = name,
				Kind = "IDE Extension",
				User = user,
				// Unknown rather than nowhere: the agent features that run shell commands live in some of these
				// extensions, and the folder does not say whether they are in use.
				ShellAccess = null,
				PowerShellAccess = null,
				FilesystemAccess = "Scoped",
				NetworkAccess = true,
				Basis = "Runs inside VS Code with the editor's rights. It works in the open workspace, and its agent features can run terminal "
				        + "commands; whether it does cannot be read from the extension folder.",
			});
		}

		return (assets, resolved, Models(profile, user, cancellationToken), resources);
	}

	private static AiAsset BuildAsset(Product product, string profile, string user,
		List<AiMcpServer> servers, AiMcpConfigReader.ApprovalSettings? clientApprovals,
		Dictionary<string, (string? Version, string? Sha256, string? Signer)> fileCache)
	{
		string? executable = product.Programs.Select(p => Path.Combine(profile, p)).FirstOrDefault(File.Exists);
		(string? version, string? sha, string? signer) = executable is null ? (null, null, null) : Inspect(executable, fileCache);

		// Only stdio servers run as a local process under the user; a server reached by URL does
		// not give the client a shell.
		int stdio = servers.Count(s => s.Transport == "stdio");
		// Broad wins over Scoped, and with no server stating either the result is "Unknown".
		// Example: one Scoped and one Broad server give "Broad".
		string servers_ = servers.Any(s => s.FilesystemAccess == "Broad") ? "Broad"
			: servers.Any(s => s.FilesystemAccess == "Scoped") ? "Scoped" : "Unknown";

		bool? shell, powershell;
		string filesystem;
		bool? network = true;
		string basis;

		switch (product.Class)
		{
			case ProductClass.Agent:
				shell = powershell = true;
				// It is the user's account and the user chose it, so the reach is that account's, not the tool's,
				// until something narrower is known. An approval that has removed the confirmation says so.
				filesystem = "Broad";
				basis = clientApprovals?.Unrestricted == true
					? "A coding agent runs commands and edits files as the signed-in user, and this user pre-approved shell commands without a "
					  + "limit, so it does not ask first."
					: "A coding agent runs commands and edits files as the signed-in user. It asks before each action unless the user "
					  + "pre-approved it.";
				break;
			case ProductClass.Runtime:
				// A runtime runs a model, not actions on the computer.
				shell = powershell = false;
				filesystem = "Scoped";
				// Even when the API is bound to loopback the machine can still be the one making the request, so the
				// product does not claim no network.
				network = true;
				basis = "A local model runtime. It reads model files and serves an API, and does not run commands itself.";
				break;
			default:
				// A chat or editor client has nothing of its own. What it reaches is what it is connected to.
				shell = powershell = stdio > 0;
				filesystem = servers_;
				basis = stdio > 0
					? $"A chat or editor client. It reaches a shell and files only through the {stdio} local MCP server(s) configured for it, "
					  + "which run as the user."
					: "A chat or editor client with no local MCP server configured, so it cannot run commands or read files.";
				break;
		}

		return new AiAsset
		{
			Key = product.Key,
			Name = product.Name,
			Kind = product.Kind,
			User = user,
			Version = version,
			Executable = executable is null ? null : Evidence.RedactPath(executable),
			Sha256 = sha,
			Signer = signer,
			// An approval the user wrote can only widen what the agent does, so it overrides the inference, including
			// turning off a confirmation a product would otherwise show.
			ShellAccess = clientApprovals?.ShellApproved == true ? true : shell,
			PowerShellAccess = clientApprovals?.PowerShellApproved == true ? true : powershell,
			FilesystemAccess = filesystem,
			NetworkAccess = network,
			UnrestrictedApproval = clientApprovals?.Unrestricted ?? false,
			PermissionRuleCount = clientApprovals?.RuleCount ?? 0,
			Basis = basis,
		};
	}

	// Every settings file together, so the approvals that affect one server are found wherever the user wrote them.
	private static AiMcpConfigReader.ApprovalSettings Merge(List<AiMcpConfigReader.ApprovalSettings> all)
	{
		Dictionary<string, List<string>> tools = new(StringComparer.OrdinalIgnoreCase);
		foreach (AiMcpConfigReader.ApprovalSettings approval in all)
		{
			// Lists for the same server key from several files are joined, and key case is
			// ignored, so "GitHub" and "github" merge into one entry.
			foreach ((string key, IReadOnlyList<string> names) in approval.McpTools)
			{
				if (!tools.TryGetValue(key, out List<string>? existing))
					tools[key] = existing = [];

				existing.AddRange(names);
			}
		}

		return new AiMcpConfigReader.ApprovalSettings
		{
			RuleCount = all.Sum(a => a.RuleCount),
			ShellApproved = all.Any(a => a.ShellApproved),
			PowerShellApproved = all.Any(a => a.PowerShellApproved),
			Unrestricted = all.Any(a => a.Unrestricted),
			McpTools = tools.ToDictionary(
				k => k.Key,
				k => (IReadOnlyList<string>)k.Value.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
				StringComparer.OrdinalIgnoreCase),
		};
	}

	private static AiMcpServer Attach(AiMcpServer server, List<AiMcpConfigReader.ApprovalSettings> approvals)
	{
		// Only Claude Code's settings hold per-server tool approvals, so servers from other
		// clients are returned unchanged with AllowedTools as read.
		if (server.Client != "claude-code")
			return server;

		// The server name is normalised the same way the approval keys are, or the lookup would
		// miss servers whose names differ only in form.
		string key = AiMcpConfigReader.NormaliseName(server.Name);
		List<string> tools = approvals.SelectMany(a => a.McpTools.TryGetValue(key, out IReadOnlyList<string>? t) ? t : []).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

		return server with { AllowedTools = tools };
	}

	private static AiMcpServer Resolve(AiMcpServer server, string profile,
		Dictionary<string, (string? Version, string? Sha256, string? Signer)> fileCache)
	{
		if (server.Command is null)
			return server;

		string? path = FindProgram(server.Command, profile);
		if (path is null)
			return server;

		(string? version, string? sha, string? signer) = Inspect(path, fileCache);
		return server with { Executable = Evidence.RedactPath(path), Sha256 = sha, Signer = signer };
	}

	// A config names a command, not a file. It is looked up in the folders the package managers install into and
	// then along PATH, the way the client would find it.
	private static string? FindProgram(string command, string profile)
	{
		// The package-manager folders come before PATH, so a program in the profile's npm or
		// WinGet folder is chosen over a same-named one on PATH.
		List<string> folders = [Path.Combine(profile, @"AppData\Roaming\npm"), Path.Combine(profile, @".local\bin"),
			Path.Combine(profile, @"AppData\Local\Microsoft\WinGet\Links")];
		// PATH is the agent's own environment, not the user's, so a folder present only in the
		// user's PATH is not searched.
		folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries));

		// A bare command tries .exe, .cmd and .bat first, then the name as written; a command with
		// an extension is tried only as given.
		string[] variants = Path.HasExtension(command) ? [command] : [command + ".exe", command + ".cmd", command + ".bat", command];

		foreach (string folder in folders)
		{
			foreach (string variant in variants)
			{
				try
				{
					// PATH entries can be quoted; an entry with characters a path cannot hold
					// throws ArgumentException and that folder is skipped.
					string candidate = Path.Combine(folder.Trim('"'), variant);
					if (File.Exists(candidate))
						return candidate;
				}
				catch (ArgumentException)
				{
				}
			}
		}

		return null;
	}

	// Hashing a multi-gigabyte binary on every sampling cycle would be the whole cost of the scan, so only files up
	// to the limit are hashed. The hash and signer are what make an in-place replacement visible.
	private static (string? Version, string? Sha256, string? Signer) Inspect(string path, Dictionary<string, (string? Version, string? Sha256, string? Signer)> cache)
	{
		// The cache holds failures too, so a file that could not be read is not retried for each
		// profile within one scan.
		if (cache.TryGetValue(path, out (string? Version, string? Sha256, string? Signer) known))
			return known;

		(string? Version, string? Sha256, string? Signer) result = (null, null, null);
		try
		{
			FileInfo info = new(path);
			string? sha = null;
			// Files above 64 MiB keep a null hash but still get a version and signer.
			if (info.Length <= MaxHashBytes)
			{
				using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				sha = Convert.ToHexString(SHA256.HashData(stream));
			}

			// Authenticode trust has nothing to say about the JavaScript the CLI clients ship as, so the signer is kept
			// for binaries and left out for scripts rather than read as a fact.
			string? signer = null;
			if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
			{
				SigningEvidence evidence = SigningEvidenceReader.Read(path);
				// The first chain entry's subject names the signer; "Not signed" is reported only
				// when the reader found no signature, and any other state stays null.
				signer = evidence.Chain.Count > 0 ? evidence.Chain[0].Subject
					: evidence.Signature == "None" ? "Not signed" : null;
				if (signer is not null && signer.Length > 256)
					signer = signer[..256];
			}

			result = (FileVersionInfo.GetVersionInfo(path).FileVersion, sha, signer);
		}
		catch (Exception)
		{
		}

		cache[path] = result;
		return result;
	}

	// What the products above read: a standing credential on the machine.
	private static List<AiSensitiveResource> Credentials(string profile, string user)
	{
		List<AiSensitiveResource> list = [];
		// Only whether the file or folder exists is checked; the location is reported relative to
		// %USERPROFILE% so no account path is written.
		void add(string kind, string relative) { if (File.Exists(Path.Combine(profile, relative)) || Directory.Exists(Path.Combine(profile, relative))) list.Add(new AiSensitiveResource { User = user, Kind = kind, Location = @"%USERPROFILE%\" + relative }); }

		add("Azure credentials", ".azure");
		add("GitHub credentials", @".config\gh\hosts.yml");
		add("Git credentials", ".git-credentials");
		add("AWS credentials", @".aws\credentials");
		add("Kubernetes credentials", @".kube\config");

		// Only the presence of a private key is reported; nothing in the directory leaves the device.
		try
		{
			string ssh = Path.Combine(profile, ".ssh");
			// Any file starting with "id_" that is not a .pub is counted as a private key.
			if (Directory.Exists(ssh) && Directory.EnumerateFiles(ssh, "id_*").Any(f => !f.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)))
				list.Add(new AiSensitiveResource { User = user, Kind = "SSH keys", Location = @"%USERPROFILE%\.ssh" });

			// A registry token can publish any npm package this account can. The file itself is never read out.
			string npmrc = Path.Combine(profile, ".npmrc");
			// The 64 KiB limit keeps a huge .npmrc from being read into memory; only the presence
			// of "_authToken" is used.
			if (File.Exists(npmrc) && new FileInfo(npmrc).Length < 65536 && File.ReadAllText(npmrc).Contains("_authToken", StringComparison.OrdinalIgnoreCase))
				list.Add(new AiSensitiveResource { User = user, Kind = "npm publish token", Location = @"%USERPROFILE%\.npmrc" });
		}
		catch (Exception)
		{
		}

		return list;
	}

	private static IEnumerable<string> ExtensionNames(string profile)
	{
		string root = Path.Combine(profile, @".vscode\extensions");
		string[] names;
		try
		{
			names = Directory.Exists(root) ? Directory.GetDirectories(root).Select(Path.GetFileName).ToArray()! : [];
		}
		catch (Exception)
		{
			return [];
		}

		// Extension folders are named publisher.name-version, so a prefix match finds every
		// installed version. Each product is listed once however many versions exist.
		return Extensions.Where(x => names.Any(n => n!.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase))).Select(x => x.Name).ToList();
	}

	// A multi-gigabyte GGUF is the count that matters, and an Ollama blob is addressed by its own digest.
	private static List<AiModelFile> Models(string profile, string user, CancellationToken cancellationToken)
	{
		List<AiModelFile> list = [];
		(string Root, string Runtime, bool Blobs)[] roots =
		[
			(Path.Combine(profile, @".ollama\models\blobs"), "Ollama", true),
			(Path.Combine(profile, @".lmstudio\models"), "LM Studio", false),
			(Path.Combine(profile, @".cache\lm-studio\models"), "LM Studio", false),
		];

		foreach ((string root, string runtime, bool blobs) in roots)
		{
			if (!Directory.Exists(root))
				continue;

			try
			{
				// Ollama blobs sit flat in one folder, so only LM Studio roots recurse, to at most
				// five levels.
				EnumerationOptions options = new() { RecurseSubdirectories = !blobs, MaxRecursionDepth = 5, IgnoreInaccessible = true };
				foreach (string file in Directory.EnumerateFiles(root, "*", options))
				{
					cancellationToken.ThrowIfCancellationRequested();
					FileInfo info = new(file);
					string name = info.Name;

					bool isModel = blobs
						? info.Length >= 50L * 1024 * 1024 && name.StartsWith("sha256-", StringComparison.OrdinalIgnoreCase)
						: name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
						  || name.EndsWith(".safetensors", StringComparison.OrdinalIgnoreCase)
						  || name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase);

					if (!isModel)
						continue;

					list.Add(new AiModelFile
					{
						Name = name.Length > 128 ? name[..128] : name,
						Runtime = runtime,
						User = user,
						SizeBytes = info.Length,
						Sha256 = blobs ? name["sha256-".Length..].ToUpperInvariant() : null,
					});

					// The limit of 100 is per profile; Collect caps the total again.
					if (list.Count >= 100)
						return list;
				}
			}
			catch (Exception)
			{
			}
		}

		return list;
	}

	// Exposure is read from the TCP listener table rather than taken from a configuration file, which a product can
	// have written one way and behaved another.
	private static List<AiListener> Listeners(List<AiMcpServer> servers)
	{
		Dictionary<int, string> wanted = KnownPorts.ToDictionary(k => k.Port, k => k.Name);
		foreach (AiMcpServer server in servers.Where(s => s.Port is not null))
			wanted.TryAdd(server.Port!.Value, "MCP server " + server.Name);

		List<AiListener> list = [];
		try
		{
			foreach (IGrouping<int, IPEndPoint> group in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
				.Where(l => wanted.ContainsKey(l.Port)).GroupBy(l => l.Port))
			{
				list.Add(new AiListener
				{
					Port = group.Key,
					Runtime = wanted[group.Key],
					// The addresses are not written down: a listener bound to the LAN says that something on the
					// network can reach the service, which is the finding, not which address was picked.
					Exposed = group.Any(l => !IPAddress.IsLoopback(l.Address)),
				});
			}
		}
		catch (Exception)
		{
		}

		return list;
	}

	private static void AddFile(List<AiMcpServer> servers, string path, string client, string user, params string[] keys)
	{
		string? text = ReadText(path);
		if (text is not null)
			servers.AddRange(AiMcpConfigReader.ReadServers(text, client, user, "User", keys));
	}

	private static string? ReadText(string path)
	{
		try
		{
			FileInfo info = new(path);
			// A missing or oversized file reads as null, as does any read failure, so callers
			// treat all three as "not configured".
			return info.Exists && info.Length <= MaxConfigBytes ? File.ReadAllText(path) : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
