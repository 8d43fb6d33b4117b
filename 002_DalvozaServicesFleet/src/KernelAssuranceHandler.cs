namespace Dalvoza.Services.Fleet;

using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

/// <summary>
/// Reads the set of kernel drivers the service control manager reports as running, hashes
/// each file behind it, and records who signed it and whether the platform's own controls -
/// vulnerable-driver blocklist, HVCI, VBS, code integrity, secure boot, TPM - were in force.
///
/// A driver with a valid Microsoft signature is an inbox driver; one that is unsigned or
/// signed by an unknown publisher is what a review of this data looks for.
/// </summary>
internal sealed class KernelAssuranceHandler : IFleetOperationHandler
{
    public string Operation => "GetKernelAssurance";

    // The ceiling on how long one collection may run. Heartbeats are not sent while an
    // operation runs, so an unbounded walk of a busy server would look like an offline
    // machine to the control plane. Bounded collection that says it was cut returns a
    // verdict; unbounded collection returns a silent machine.
    private static readonly TimeSpan CollectionTimeout = TimeSpan.FromSeconds(55);

    public static KernelAssuranceHandler Create() => new();

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken)
    {
        // Inspection blocks (`Authenticode`, chain-building and file hashing are all
        // synchronous and can take seconds on a large image), so it runs on a worker
        // thread and the wait for it is capped with `WaitAsync`. A collection that
        // overruns the cap fails the operation with a timeout rather than holding the
        // dispatcher; the collection itself stops cooperatively at its own budget.
        var collection = Task.Run(() => Collect(cancellationToken), cancellationToken);
        // The three extra seconds give Collect time to notice its own 55-second budget and return
        // a marked partial result before this outer cap fails the operation.
        var result = await collection.WaitAsync(CollectionTimeout + TimeSpan.FromSeconds(3),
            cancellationToken).ConfigureAwait(false);
        return SerializeWithinBudget(result);
    }

    /// <summary>
    /// The wire budget, held with headroom under the control plane's 64 KB ceiling.
    /// `Collect` caps the record count but not the record size, and the size lives in
    /// unbounded text - version strings, full paths, publisher names. Over budget, drivers
    /// are shed and the result is marked truncated.
    /// </summary>
    internal static string SerializeWithinBudget(KernelAssuranceResult result, int budget = 60_000)
    {
        var encoded = JsonSerializer.Serialize(result, FleetJson.Options);
        // Under budget, or with no drivers left to shed, the first encoding goes out as is, even
        // if it is over budget, and Truncated stays as Collect set it.
        if (encoded.Length <= budget || result.Drivers.Count == 0)
        {
            return encoded;
        }

        // Shed from the judgement-free end first: validly signed Microsoft drivers are
        // loaded on everything and carry no finding. What a review reads is what it
        // cannot explain away.
        var kept = result.Drivers
            .OrderBy(d => d.IsMicrosoft && string.Equals(d.Signature, "Valid", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();

        var count = kept.Count;
        while (count > 0 && encoded.Length > budget)
        {
            // Each pass drops a tenth of what is left and at least one, so 500 drivers shrink to
            // 450, then 405, and so on, and a small list still reaches zero.
            count = Math.Max(0, count - Math.Max(1, count / 10));
            // Every pass re-encodes the whole result, so the check is against the real encoded
            // length and not an estimate.
            encoded = JsonSerializer.Serialize(
                result with { Drivers = kept.Take(count).ToList(), Truncated = true },
                FleetJson.Options);
        }

        // With every driver shed the result can still be over budget, since the controls and the
        // other fields are never cut.
        return encoded;
    }

    internal static KernelAssuranceResult Collect(CancellationToken cancellationToken)
    {
        // The controls do not depend on the driver enumeration, so a failure of the
        // latter must not discard them: "driver list could not be read" is not the same
        // finding as "HVCI is off".
        var controls = ReadControls();
        var loaded = LoadedDriverFiles();
        // A null list means the enumeration itself failed, which is different from an empty list;
        // the controls are still returned, with no drivers and no count.
        if (loaded is null)
        {
            return new KernelAssuranceResult
            {
                Available = true,
                Controls = controls
            };
        }

        var started = System.Diagnostics.Stopwatch.StartNew();
        var drivers = new List<KernelDriver>();
        var cutShort = false;
        foreach (var entry in loaded)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both caps are checked before a driver is inspected, so one slow file can still run
            // past the budget by its own inspection time.
            if (drivers.Count >= 500 || started.Elapsed > CollectionTimeout)
            {
                cutShort = true;
                break;
            }

            var driver = Inspect(entry.Name, entry.Path);
            if (driver is not null)
            {
                drivers.Add(driver);
            }
        }

        return new KernelAssuranceResult
        {
            Available = true,
            Controls = controls,
            Drivers = drivers,
            Found = loaded.Count,
            // Said rather than implied: a walk that stopped early is not complete.
            Truncated = cutShort
        };
    }

    // Read per driver, not once for the run: a driver file may have been written a
    // moment ago.
    internal static KernelDriver? Inspect(string name, string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            string? sha256 = null;
            // Files over 64 MB are not hashed and report a null hash, while the signature and
            // version are still read.
            if (info.Length <= 64L * 1024 * 1024)
            {
                // Sharing read, write and delete lets a driver file another process holds open
                // still be opened for hashing.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            }

            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var evidence = SigningEvidenceReader.Read(path);
            // The first link of the chain is taken as the signer; an empty chain leaves the
            // publisher null and IsMicrosoft false.
            var publisher = evidence.Chain.Count == 0 ? null : evidence.Chain[0].Subject;
            return new KernelDriver
            {
                Name = Clip(name, 128) ?? string.Empty,
                // Redacted, as in the application-control surface: a user's name does not
                // belong in a finding.
                Path = AppControlEvidenceOperationHandlers.RedactPath(path) ?? string.Empty,
                Sha256 = sha256,
                FileVersion = Clip(version.FileVersion, 64),
                Company = Clip(version.CompanyName, 128),
                Signature = evidence.Signature,
                SignatureSource = evidence.Source,
                Publisher = Clip(publisher, 256),
                IsMicrosoft = publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ?? false,
                // The last link is the one that matters: leaf subjects rotate with
                // renewal, the root outlives the certificates beneath it.
                RootInStore = evidence.Chain.LastOrDefault(c => c.Role == "Root")?.InRootStore,
                InstalledUtc = info.CreationTimeUtc
            };
        }
        catch (Exception)
        {
            // A driver with a restrictive ACL simply cannot be hashed - that is normal,
            // and it is not a finding. One bad file must not cost the others.
            return null;
        }
    }

    private static KernelControls ReadControls()
    {
        var controls = new KernelControls();
        if (Dword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is { } secureBoot)
        {
            controls = controls with { SecureBoot = secureBoot == 1 };
        }

        bool? vbs = null, credentialGuard = null, hvci = null;
        string? kernelCi = null;
        Query(
            @"root\Microsoft\Windows\DeviceGuard",
            "SELECT * FROM Win32_DeviceGuard",
            o =>
            {
                // Only status 2 counts as running; any other reported value reads as false, and an
                // absent value stays null.
                vbs = o["VirtualizationBasedSecurityStatus"] is { } status
                    ? Convert.ToInt32(status, System.Globalization.CultureInfo.InvariantCulture) == 2
                    : null;
                // A missing SecurityServicesRunning array gives an empty set, so Credential Guard
                // and HVCI read as false, not unknown. They stay null only when the query returns
                // no object.
                var services = (o["SecurityServicesRunning"] as Array)?
                    .Cast<object>()
                    .Select(x => Convert.ToInt32(x, System.Globalization.CultureInfo.InvariantCulture))
                    .ToHashSet() ?? new HashSet<int>();
                credentialGuard = services.Contains(1);
                hvci = services.Contains(2);
                // Values other than 1 and 2 are all reported as "Off".
                kernelCi = o["CodeIntegrityPolicyEnforcementStatus"] is { } ci
                    ? Convert.ToInt32(ci, System.Globalization.CultureInfo.InvariantCulture) switch
                    {
                        1 => "Audit",
                        2 => "Enforced",
                        _ => "Off"
                    }
                    : null;
            });

        bool? tpmReady = null;
        string? tpmVersion = null;
        Query(
            @"root\CIMV2\Security\MicrosoftTpm",
            "SELECT * FROM Win32_Tpm",
            o =>
            {
                // Both flags must be boolean true; a missing or non-boolean value leaves the TPM
                // not ready.
                tpmReady = o["IsEnabled_InitialValue"] is true && o["IsActivated_InitialValue"] is true;
                // Only the part before the first comma of SpecVersion is kept.
                tpmVersion = (o["SpecVersion"] as string)?.Split(',')[0].Trim();
            });

        controls = controls with { VbsRunning = vbs };
        controls = controls with { HvciRunning = hvci };
        controls = controls with { CredentialGuardRunning = credentialGuard };
        controls = controls with { KernelCodeIntegrity = kernelCi };
        controls = controls with { TpmReady = tpmReady };
        controls = controls with { TpmVersion = tpmVersion };

        // Off here is a posture worth seeing on a server, because it is the control that
        // names this exact attack class.
        controls = controls with { VulnerableDriverBlocklist = Dword(
            @"SYSTEM\CurrentControlSet\Control\CI\Config", "VulnerableDriverBlocklistEnable") is { } blocklist
            ? blocklist == 1
            : null };
        return controls;
    }

    private static int? Dword(string subKey, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // Any value that is not a DWORD, and any read failure, reads as absent, so the caller
            // keeps null rather than false.
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Query(string scope, string query, Action<System.Management.ManagementBaseObject> each)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(scope, query);
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    each(item);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    // `Win32_SystemDriver` is the SCM view: the running drivers and the binary the SCM
    // loaded for each.
    private static List<(string Name, string Path)>? LoadedDriverFiles()
    {
        var drivers = new List<(string Name, string Path)>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PathName FROM Win32_SystemDriver WHERE State = 'Running'");
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    if (item["Name"] is not string name)
                    {
                        continue;
                    }

                    var path = Resolve(item["PathName"] as string);
                    if (path is not null)
                    {
                        drivers.Add((name, path));
                    }
                }
            }
        }
        catch (Exception)
        {
            return null;
        }

        // A stable order by name means the 500-driver and time caps cut the same drivers on each
        // run.
        return drivers.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string? Resolve(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Surrounding quotes are removed so that a quoted PathName resolves to the bare file path.
        var value = raw.Trim().Trim('"');
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        if (value.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            // Removing the four-character \??\ prefix leaves the DOS path behind it.
            value = value[4..];
        }
        else if (value.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // Twelve characters is the length of \SystemRoot\, so the rest joins onto the real
            // system root.
            value = Path.Combine(systemRoot, value[12..]);
        }
        else if (!Path.IsPathRooted(value))
        {
            // A relative PathName is taken as relative to the system root.
            value = Path.Combine(systemRoot, value);
        }

        return value;
    }

    private static string? Clip(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Length > max ? value[..max] : value;
}
