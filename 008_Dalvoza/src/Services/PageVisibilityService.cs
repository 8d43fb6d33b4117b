using System;
using System.Collections.Generic;
using Microsoft.Win32;

// Per-page visibility. Each NavItem has its own audience flag:
// AdminOnly, UserOnly, Both or Disabled. It is read from the centralized
// policy key. A flag can restrict a page to admins only, or hide a page
// entirely from one tier.
//
// Policy values:
//   Each value:	Visibility<PageKey>Page (REG_DWORD, 0-3)
//
// Pages without an entry are visible to both tiers.

namespace Dalvoza.Services;

public sealed class PageVisibilityService
{
	private const string ValuePrefix = "Visibility";
	private const string ValueSuffix = "Page";

	// Built-in defaults: read-only data pages stay visible to everyone,
	// while action surfaces and per-device admin tools are tier-locked.
	// Admins may override any of these with a policy value named
	// Visibility<PageKey>Page.
	//
	// Keys are matched case-insensitively.
	public static readonly IReadOnlyDictionary<string, PageAudience> BuiltInDefaults =
		new Dictionary<string, PageAudience>(StringComparer.OrdinalIgnoreCase)
		{
			// ASR
			["AsrDashboard"]                = PageAudience.AdminOnly,
			["AsrEvents"]                   = PageAudience.AdminOnly,

			// Firewall
			["Firewall"]                    = PageAudience.AdminOnly,

			// Networking
			["Networking"]                  = PageAudience.AdminOnly,

			// Networking — WFP diagnostics
			["WfpEvents"]                   = PageAudience.AdminOnly,
			["WfpFilters"]                  = PageAudience.AdminOnly,
			["FwMigration"]                 = PageAudience.AdminOnly,

			// AI Analysis
			["AiAnalysis"]                  = PageAudience.Both,

			// App Control
			["AppControlBlock"]             = PageAudience.AdminOnly,
			["AppControlAllow"]             = PageAudience.AdminOnly,
			["AppControlReadiness"]         = PageAudience.AdminOnly,
			["AppControlImpact"]            = PageAudience.AdminOnly,
			["AppControlRuleRecommendations"] = PageAudience.AdminOnly,
			["AppControlLocalPolicies"]     = PageAudience.AdminOnly,
			["WdacPolicies"]                = PageAudience.AdminOnly,
			["AppControlLogs"]              = PageAudience.AdminOnly,
			["AppControlDeviceStatus"]      = PageAudience.AdminOnly,
			["AppLockerMigration"]          = PageAudience.AdminOnly,

			// App Control — Fleet
			["AVEvents"]                    = PageAudience.AdminOnly,
			["AVThreats"]                   = PageAudience.AdminOnly,
			["AppControlAdvancedHunting"]   = PageAudience.AdminOnly,
			["DCEvents"]                    = PageAudience.AdminOnly,
			["MachineInvestigator"]         = PageAudience.AdminOnly,

			// Admin
			["DCPolicies"]                  = PageAudience.AdminOnly,
			["MdePolicies"]                 = PageAudience.AdminOnly,

			// Operations
			["QuickActions"]                = PageAudience.AdminOnly,
			["LiveEvents"]                  = PageAudience.AdminOnly,
			["CiTool"]                      = PageAudience.AdminOnly,
			["FirewallPolicies"]            = PageAudience.AdminOnly,
			["AppUpdates"]                  = PageAudience.AdminOnly,
		};

	private readonly Dictionary<string, PageAudience> _effective;

	private PageVisibilityService(Dictionary<string, PageAudience> effective)
		=> _effective = effective;

	public static PageVisibilityService Load()
	{
		// Seed from the built-in defaults so users without any registry
		// overrides still see the curated visibility. Registry overrides
		// take precedence (registry value wins where present).
		var effective = new Dictionary<string, PageAudience>(
			BuiltInDefaults, StringComparer.OrdinalIgnoreCase);

		try
		{
			using var key = PolicyKey.Open();
			// With no policy key present, the built-in defaults are the whole result.
			if (key.IsEmpty) return new PageVisibilityService(effective);

			var names = key.GetValueNames();
			foreach (var n in names)
			{
				// A value must be named exactly Visibility<PageKey>Page with a non-empty key, and
				// the prefix and suffix match case-sensitively, unlike the page keys. For example,
				// "VisibilityPage" is skipped by the length check.
				if (n == null || !n.StartsWith(ValuePrefix, StringComparison.Ordinal)
				              || !n.EndsWith(ValueSuffix, StringComparison.Ordinal)
				              || n.Length <= ValuePrefix.Length + ValueSuffix.Length) continue;

				// "VisibilityFirewallPage" yields "Firewall": strip 10 leading and 4 trailing
				// characters.
				var pageKey = n.Substring(ValuePrefix.Length,
					n.Length - ValuePrefix.Length - ValueSuffix.Length);

				if (string.IsNullOrWhiteSpace(pageKey)) continue;

				var raw = key.GetValue(n);
				if (raw is null) continue;

				// A later value whose page key differs only in case overwrites an earlier one,
				// since the dictionary ignores case.
				if (TryParseAudience(raw, out var audience))
					effective[pageKey] = audience;
			}
		}
		catch { /* graceful default — keep built-ins */ }

		return new PageVisibilityService(effective);
	}

	public PageAudience GetAudience(string pageKey)
	{
		if (string.IsNullOrWhiteSpace(pageKey)) return PageAudience.Both;
		// Unknown keys, and empty or whitespace keys above, default to Both so new pages stay
		// visible to everyone.
		return _effective.TryGetValue(pageKey, out var a) ? a : PageAudience.Both;
	}

	/// <summary>True when the page should be visible for the current tier.</summary>
	public bool IsVisible(string pageKey, bool isAdmin) =>
		GetAudience(pageKey) switch
		{
			PageAudience.Disabled  => false,
			PageAudience.AdminOnly => isAdmin,
			PageAudience.UserOnly  => !isAdmin,
			PageAudience.Both      => true,
			_                      => true
		};

	/// <summary>
	/// This exposes the live dictionary, so a caller that casts it back can change later lookups.
	/// </summary>
	public IReadOnlyDictionary<string, PageAudience> Effective => _effective;

	private static bool TryParseAudience(object raw, out PageAudience audience)
	{
		// Preset so the out value is defined on every failure path.
		audience = PageAudience.Both;
		try
		{
			int v = raw switch
			{
				int i   => i,
				long l  => (int)l,
				string s when int.TryParse(s, out var p) => p,
				_       => -1
			};
			// Only 0 to 3 map to a PageAudience; anything else leaves the page at its built-in
			// default or at Both, because the caller keeps its prior entry when this returns
			// false.
			if (v < 0 || v > 3) return false;
			audience = (PageAudience)v;
			return true;
		}
		catch { return false; }
	}
}
