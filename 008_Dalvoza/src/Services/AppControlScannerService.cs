/*
 * Predicts how App Control (WDAC) policy would treat executable files on the local machine, and
 * feeds scan results into the policy comparer. Root and folder enumeration filter files by
 * extension and fall back to a per-directory walk when access is denied. ScanFolderAsync scans
 * files in parallel through ScanFileAsync, which hashes each file, reads signer and version data,
 * and combines a cached enforcement snapshot with a cached map of recent Code Integrity events to
 * pick a prediction. Both caches are instance fields reused for two minutes, so reusing one
 * service instance across scans avoids repeated WMI, registry and event-log reads.
 * EvaluateAgainstPoliciesAsync and ApplyRecommendations turn finished results into comparer events
 * and write dispositions or rule recommendations back onto those same result objects.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Security.Cryptography;
using Dalvoza.Models;
using Dalvoza.Fleet;

namespace Dalvoza.Services;

/// <summary>
/// Service for scanning files and predicting WDAC/App Control policy outcomes.
/// </summary>
public sealed class AppControlScannerService
{
    /// <summary>
    /// Hash-keyed history built from the last seven days of Code Integrity events. A refresh
    /// replaces it as a whole, and parallel scans read it with no lock around it.
    /// </summary>
    private Dictionary<string, WdacFileHistory>? _recentEventsCache;
    /// <summary>
    /// MinValue makes the first age check fail, so the first call always reads the event log.
    /// </summary>
    private DateTimeOffset _recentEventsCacheTime = DateTimeOffset.MinValue;
    /// <summary>
    /// Last enforcement snapshot, paired with the timestamp below and kept for the same two
    /// minutes.
    /// </summary>
    private WdacEnforcementState? _enforcementCache;
    private DateTimeOffset _enforcementCacheTime = DateTimeOffset.MinValue;

    /// <summary>
    /// Extensions treated as executable content during enumeration. The comparer ignores case, so
    /// .EXE and .Exe also match.
    /// </summary>
    private static readonly HashSet<string> ExecutableExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".ocx", ".msi", ".msp", ".ps1", ".bat", ".cmd", ".vbs", ".js"
        };

    /// <summary>
    /// Only these extensions go through signature and version-resource reading in ScanFileAsync.
    /// Scripts and installers are only hashed.
    /// </summary>
    private static readonly HashSet<string> PeExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".ocx"
        };

    /// <summary>
    /// Lifetime of both caches. A value is reused while its age is strictly below two minutes.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Builds the roots for a whole-machine scan: the program-files folders, common application
    /// data, and each user profile's AppData\Local\Programs on the system drive. Only existing
    /// directories are kept, and duplicates are dropped case-insensitively, so two special folders
    /// that resolve to the same path appear once.
    /// </summary>
    public static IReadOnlyList<string> GetDefaultLocalMachineScanRoots()
    {
        var roots = new List<string>();
        // Local helper that skips blank or missing paths before adding. GetFolderPath returns an
        // empty string for a special folder that is not present on the system.
        static void Add(string? p, List<string> list)
        {
            if (!string.IsNullOrWhiteSpace(p)
                && Directory.Exists(p)
                && !list.Contains(p, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(p);
            }
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), roots);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), roots);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), roots);
        try
        {
            // Takes the first three characters of the System folder as the drive holding Users;
            // for example, C:\Windows\System32 gives C:\. A shorter path throws into the catch,
            // which keeps the roots added before it.
            var systemDrive = Environment.GetFolderPath(Environment.SpecialFolder.System)[..3];
            var usersRoot = Path.Combine(systemDrive, "Users");
            if (Directory.Exists(usersRoot))
            {
                // Every profile folder is tried, shared ones included. Add keeps only those whose
                // Programs folder exists.
                foreach (var userDir in Directory.EnumerateDirectories(usersRoot))
                {
                    Add(Path.Combine(userDir, "AppData", "Local", "Programs"), roots);
                }
            }
        }
        catch
        {
            // ignore
        }
        return roots;
    }

    /// <summary>
    /// Lists every executable-extension file under the given roots on a worker thread, ordered by
    /// root and then by file-system enumeration order. visited compares only root strings, so a
    /// root nested inside another root is enumerated again.
    /// </summary>
    public async Task<IReadOnlyList<string>> EnumerateLocalMachineFilesAsync(
        IEnumerable<string> roots,
        CancellationToken ct = default)
    {
        return await Task.Run<IReadOnlyList<string>>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();

            foreach (var root in roots)
            {
                // visited.Add returns false for a repeat, so this one condition both records the
                // root and skips duplicates; the comparer ignores case.
                if (string.IsNullOrWhiteSpace(root) || !visited.Add(root) || !Directory.Exists(root))
                {
                    continue;
                }

                ct.ThrowIfCancellationRequested();

                List<string> enumerated;
                try
                {
                    // The fast path materialises the whole recursive listing inside the try. One
                    // unreadable subdirectory aborts it with UnauthorizedAccessException, and then
                    // the whole root is redone by the slower walk.
                    enumerated = Directory
                        .EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
                        .Where(f => ExecutableExtensions.Contains(Path.GetExtension(f)))
                        .ToList();
                }
                catch (UnauthorizedAccessException)
                {
                    // Only access-denied triggers this fallback; any other exception from the fast
                    // path faults the task. SafeEnumerateFiles swallows per-directory errors, so
                    // the root yields whatever is readable instead of nothing.
                    enumerated = SafeEnumerateFiles(root, recursive: true);
                }

                foreach (var file in enumerated)
                {
                    // Cancellation is checked per file as well as per root, so a large root can
                    // still stop quickly.
                    ct.ThrowIfCancellationRequested();
                    files.Add(file);
                }
            }

            return files;
        }, ct);
    }
    /// <summary>
    /// Runs finished scan results through the policy comparer and writes disposition, recommended
    /// rule type and matched policy onto each result object. Ambiguous original names are computed
    /// over the whole batch first, because RuleFileName must know which names are shared by
    /// different hashes before any event is built. An empty input returns before a comparer is
    /// created.
    /// </summary>
    public async Task EvaluateAgainstPoliciesAsync(
        IEnumerable<FileScanResult> results,
        IEnumerable<AppControlPolicySource> policies,
        IEnumerable<AppControlFileRuleLevel>? ruleLevelOrder = null,
        CancellationToken ct = default)
    {
        var resultList = results.ToList();
        if (resultList.Count == 0)
        {
            return;
        }

        var comparer = new AppControlPolicyComparerService();
        var ambiguous = FindAmbiguousOriginalNames(resultList);
        var events = resultList.Select(r => ToAdvancedHuntingEvent(r, ambiguous)).ToList();

        // The comparer runs on a worker thread, and the token goes both to Task.Run and to the
        // comparer itself.
        var evaluations = await Task.Run(
            () => comparer.Evaluate(events, policies, ruleLevelOrder, ct),
            ct);

        // The comparer preserves input order; map by index.
        for (var i = 0; i < resultList.Count && i < evaluations.Count; i++)
        {
            // The loop stops at the shorter of the two lists, so results beyond the evaluations
            // returned keep their previous values.
            ct.ThrowIfCancellationRequested();
            var target = resultList[i];
            var eval = evaluations[i];
            target.Disposition = eval.Disposition;
            // A missing recommendation is stored as Unsigned rather than null, and a missing match
            // below as an empty string.
            target.RecommendedRuleType = eval.Recommendation?.RuleType ?? AppControlRuleType.Unsigned;
            target.MatchedPolicy = eval.MatchedPolicy ?? "";
        }
    }

    /// <summary>
    /// Recomputes only RecommendedRuleType, using the static recommender with a caller-supplied
    /// level order. No policies are consulted, and disposition and matched policy are left as they
    /// were.
    /// </summary>
    public static void ApplyRecommendations(
        IReadOnlyList<FileScanResult> results,
        IEnumerable<AppControlFileRuleLevel> ruleLevelOrder)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(ruleLevelOrder);

        if (results.Count == 0)
        {
            return;
        }

        // Materialise the order once so we do not re-enumerate it for every file.
        var order = ruleLevelOrder.ToList();
        // Same batch-wide ambiguity pass as EvaluateAgainstPoliciesAsync, so both paths build
        // identical events for identical input.
        var ambiguous = FindAmbiguousOriginalNames(results);

        foreach (var result in results)
        {
            var evt = ToAdvancedHuntingEvent(result, ambiguous);
            result.RecommendedRuleType = AppControlPolicyComparerService.RecommendRule(evt, order).RuleType;
        }
    }

    /// <summary>
    /// Maps a result's file path to a device path (strips the
    /// <c>\\&lt;device&gt;\&lt;share$&gt;\</c> prefix) and reports the device name
    /// that prefix carried.
    /// </summary>
    public static string ToDevicePath(string path, out string? device)
    {
        device = null;
        // The pattern accepts only \\device\X$ or \\device\X$\rest. For example,
        // \\HOST01\c$\Tools\a.exe gives C:\Tools\a.exe with device HOST01, and \\HOST01\c$ alone
        // gives C:\.
        var match = System.Text.RegularExpressions.Regex.Match(
            path ?? "",
            @"^\\\\([^\\]+)\\([A-Za-z])\$(\\.*)?$");
        if (!match.Success)
        {
            // Local paths and UNC paths to ordinary shares come back unchanged, with device still
            // null. Null input becomes an empty string.
            return path ?? "";
        }
        device = match.Groups[1].Value;
        return match.Groups[2].Value.ToUpperInvariant() + ":" +
               (match.Groups[3].Success ? match.Groups[3].Value : @"\");
    }

    /// <summary>
    /// Builds the file-signal event the comparer engine consumes from a local scan
    /// result. The event only exists to be evaluated against imported policies.
    /// Unsigned files carry no signer columns, so they only match rules without a
    /// signer condition.
    /// </summary>
    public static AdvancedHuntingEvent ToAdvancedHuntingEvent(
        FileScanResult result,
        IReadOnlySet<string>? ambiguousOriginalNames = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        // FolderPath uses the device-relative path, so a file scanned over an admin share looks
        // like a file on that device's own drive. Results without a device prefix use this
        // machine's name.
        var path = ToDevicePath(result.FilePath, out var device);
        // Signer columns are nulled for results not marked signed, even when a publisher string
        // exists. For example, ScanFileAsync may fill Publisher from the version resource's
        // company name. The action type is fixed to the audited code-integrity event.
        return new AdvancedHuntingEvent
        {
            FileName = result.FileName,
            FolderPath = Path.GetDirectoryName(path) ?? "",
            DeviceName = device ?? Environment.MachineName,
            SHA1 = result.Sha1Hash,
            SHA256 = result.Sha256Hash,
            PublisherName = result.IsSigned ? result.Publisher : null,
            IssuerName = result.IsSigned ? result.Issuer : null,
            IssuerTBSHash = result.IsSigned ? result.IssuerTBSHash : null,
            PublisherTBSHash = result.IsSigned ? result.PublisherTBSHash : null,
            OriginalFileName = RuleFileName(result, ambiguousOriginalNames),
            ProductName = result.ProductName,
            FileVersion = result.Version,
            ActionType = "AppControlCodeIntegrityPolicyAudited"
        };
    }

    /// <summary>
    /// The original filename is normally the best FileName rule value, but an
    /// original filename shared by files with different SHA256 hashes cannot
    /// identify a file on its own. A blank or ambiguous original filename falls
    /// back to the file's name on disk.
    /// </summary>
    private static string RuleFileName(
        FileScanResult result, IReadOnlySet<string>? ambiguousOriginalNames)
    {
        // A null, empty or whitespace-only original name falls back at once, before the ambiguity
        // set is consulted.
        var original = result.OriginalFileName;
        if (string.IsNullOrWhiteSpace(original))
        {
            return result.FileName;
        }

        // The lookup trims because FindAmbiguousOriginalNames keys its groups by the trimmed name.
        // The set's own comparer decides case handling, and the set built by that method ignores
        // case.
        if (ambiguousOriginalNames is not null && ambiguousOriginalNames.Contains(original.Trim()))
        {
            return result.FileName;
        }

        // The original name is returned as stored, without the trim used for the lookup.
        return original;
    }

    /// <summary>
    /// Original filenames seen with more than one distinct SHA256 in the scanned set -
    /// names that cannot identify a file on their own.
    /// </summary>
    public static IReadOnlySet<string> FindAmbiguousOriginalNames(IEnumerable<FileScanResult> results)
    {
        // Example: two results named setup.exe with hashes A and B make setup.exe ambiguous, but
        // two copies with the same hash do not. Grouping and hash comparison both ignore case, and
        // blank original names are left out.
        ArgumentNullException.ThrowIfNull(results);

        return results
            .Where(r => !string.IsNullOrWhiteSpace(r.OriginalFileName))
            .GroupBy(r => r.OriginalFileName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(r => r.Sha256Hash).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the current WDAC enforcement state.
    /// </summary>
    public async Task<WdacEnforcementState> GetEnforcementStateAsync(CancellationToken ct = default)
    {
        // Return cached value if recent
        if (_enforcementCache is not null && 
            DateTimeOffset.UtcNow - _enforcementCacheTime < CacheDuration)
        {
            return _enforcementCache;
        }

        // Two callers that both find a stale cache both read the state, and the later write wins.
        // After ConfigureAwait(false), the cache fields may be written from a pool thread.
        var state = await ReadEnforcementStateAsync(ct).ConfigureAwait(false);
        _enforcementCache = state;
        _enforcementCacheTime = DateTimeOffset.UtcNow;
        return state;
    }
    /// <summary>
    /// Best-effort probe of three independent sources, each in its own try so a failure in one does
    /// not stop the next. WMI gives active policies and their enforcement flag, the registry gives
    /// option bits, and on-disk policy files serve as fallback evidence of an active policy.
    /// </summary>
    private async Task<WdacEnforcementState> ReadEnforcementStateAsync(CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var isEnforced = false;
            var isAudit = true; // Default to audit if we can't determine
            var policyCount = 0;
            var hasManagedInstaller = false;

            try
            {
                // Query WMI for CI policy info
                using var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\CI",
                    "SELECT * FROM MSFT_CIPolicy");

                // Every returned policy object counts as active and increments the count. Any
                // single policy reporting IsEnforced true moves the whole state out of audit mode;
                // with no such policy, audit mode stays on.
                foreach (System.Management.ManagementObject policy in searcher.Get())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        isEnforced = true;
                        policyCount++;

                        // Check policy for audit mode
                        if (policy["IsEnforced"] as bool? == true)
                        {
                            isAudit = false;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // WMI query failed, try registry
            }

            try
            {
                // Check CI policy registry keys for mode
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\CI\Policy");

                // The key exists on every system, policy or not, so it only supplies the options.
                if (key is not null)
                {
                    // Check for managed installer option (0x00002000)
                    var options = key.GetValue("Options");
                    // Only a value read back as int is tested. Other value kinds, or no value,
                    // leave the flag false.
                    if (options is int optInt)
                    {
                        hasManagedInstaller = (optInt & 0x00002000) != 0;
                    }
                }
            }
            catch
            {
                // ignored
            }
            try
            {
                // This path is fixed to drive C:, separately from the system drive derived in
                // GetDefaultLocalMachineScanRoots.
                var activePolicyPath = @"C:\Windows\System32\CodeIntegrity\CIPolicies\Active";
                if (Directory.Exists(activePolicyPath))
                {
                    var policies = Directory.GetFiles(activePolicyPath, "*.cip");
                    // The file count is used only when WMI found no policy. Otherwise the WMI
                    // count stands.
                    if (policies.Length > 0 && !isEnforced)
                    {
                        isEnforced = true;
                        // Example: WMI failed and three .cip files exist, so the state becomes
                        // enabled with a count of 3. It stays in audit mode, because only WMI
                        // clears audit.
                        policyCount = policies.Length;
                    }
                }

                // Fall back to the single-policy file
                var supplementalPath = @"C:\Windows\System32\CodeIntegrity";
                // Reached only when neither WMI nor the active folder showed a policy. Math.Max
                // keeps the count at least 1.
                if (!isEnforced && File.Exists(Path.Combine(supplementalPath, "SiPolicy.p7b")))
                {
                    isEnforced = true;
                    policyCount = Math.Max(policyCount, 1);
                }
            }
            catch
            {
                // Intentionally swallowing secondary probing errors to preserve best-effort behavior.
            }
            // TrustedSigners and TrustedHashes are always empty here, so AnalyzeAgainstPolicy's
            // list checks never match for states built by this method.
            return new WdacEnforcementState
            {
                IsWdacEnabled = isEnforced,
                IsAuditMode = isAudit,
                ActivePolicyCount = policyCount,
                HasManagedInstaller = hasManagedInstaller,
                TrustedSigners = [],
                TrustedHashes = []
            };
        }, ct);
    }

    /// <summary>
    /// Scans a single file and predicts the WDAC/App Control outcome.
    /// </summary>
    public async Task<FileScanResult> ScanFileAsync(string filePath, CancellationToken ct = default)
    {
        // Both lookups go through the instance caches. Once the first reads complete, later files
        // reuse those values until they expire.
        var enforcementState = await GetEnforcementStateAsync(ct);
        var recentEvents = await GetRecentEventsMapAsync(ct);

        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A missing file yields a result with only path, name and reason set, so folder
                // summaries count it as unsigned, with its prediction left at the default value.
                if (!File.Exists(filePath))
                {
                    return new FileScanResult
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        PredictionReason = "File not found"
                    };
                }

                var fileInfo = new FileInfo(filePath);
                // Every extension is hashed, not only PE files. The lowercase SHA256 is the key
                // into the recent-events map.
                var (sha256, sha1) = ComputeHashes(filePath);
                string? publisher = null;
                string? issuer = null;
                string? version = null;
                string? productName = null;
                string? issuerTbs = null;
                string? publisherTbs = null;
                string? originalFileName = null;
                string? signatureStatus = null;
                var isSigned = false;

                // Signature verification runs through LocalFileVerifier. FileVersionInfo
                // below fills in the version/product resource fields it did not return.
                if (PeExtensions.Contains(fileInfo.Extension))
                {
                    var pe = LocalFileVerifier.Verify(filePath, asOf: null);

                    // Only a Verified status counts as signed. Signer fields are read whenever a
                    // signer is present, so publisher and issuer can be filled while isSigned is
                    // false.
                    isSigned = pe.Status == LocalVerificationStatus.Verified;
                    if (pe.Signer is not null)
                    {
                        publisher = NullIfBlank(pe.Signer.PublisherName);
                        issuer = NullIfBlank(pe.Signer.IssuerName);
                        issuerTbs = NullIfBlank(pe.Signer.IssuerTBSHash);
                        publisherTbs = NullIfBlank(pe.Signer.PublisherTBSHash);
                    }

                    originalFileName = pe.OriginalFileName;
                    version = pe.FileVersion;
                    productName = pe.ProductName;

                    // Detail is kept only for invalid or error outcomes. Other unverified statuses
                    // leave SignatureStatus null.
                    if (pe.Status is LocalVerificationStatus.SignatureInvalid or LocalVerificationStatus.Error)
                    {
                        signatureStatus = pe.Detail;
                    }

                    try
                    {
                        // Applies only when the verifier gave no version and the text FileVersion
                        // is non-blank. The value is rebuilt from the four numeric parts, for
                        // example 10.0.19041.1.
                        var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                        version ??= string.IsNullOrWhiteSpace(versionInfo.FileVersion)
                            ? null
                            : $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}.{versionInfo.FilePrivatePart}";
                        productName ??= versionInfo.ProductName;

                        // For unverified files with no signer name, the company name stands in as
                        // publisher. The file is still not marked signed, so
                        // ToAdvancedHuntingEvent drops the name and AnalyzeAgainstPolicy takes the
                        // unsigned branch.
                        if (string.IsNullOrEmpty(publisher) && !isSigned)
                        {
                            publisher = versionInfo.CompanyName;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Check if file has recent WDAC events
                recentEvents.TryGetValue(sha256.ToLowerInvariant(), out var fileHistory);

                // Determine prediction
                var (prediction, reason, action) = AnalyzeAgainstPolicy(
                    enforcementState, isSigned, publisher, sha256, filePath, fileHistory);

                // Recent counts are zero when the map has no entry for the hash. FileName comes
                // from FileInfo here, but from Path.GetFileName in the not-found and error
                // results.
                return new FileScanResult
                {
                    FilePath = filePath,
                    FileName = fileInfo.Name,
                    IsSigned = isSigned,
                    Publisher = publisher,
                    Issuer = issuer,
                    Version = version,
                    ProductName = productName,
                    Sha256Hash = sha256,
                    Sha1Hash = sha1,
                    FileSize = fileInfo.Length,
                    Prediction = prediction,
                    PredictionReason = reason,
                    HasRecentWdacEvents = fileHistory is not null,
                    RecentBlockCount = fileHistory?.BlockCount ?? 0,
                    RecentAuditCount = fileHistory?.AuditCount ?? 0,
                    SuggestedAction = action,
                    IssuerTBSHash = issuerTbs,
                    PublisherTBSHash = publisherTbs,
                    OriginalFileName = originalFileName,
                    SignatureStatus = signatureStatus
                };
            }
            catch (Exception ex)
            {
                // Any exception inside the try, such as an unreadable file during hashing, becomes
                // an error result instead of failing the folder scan. The cancellation check
                // before the try still propagates.
                return new FileScanResult
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    PredictionReason = $"Error: {ex.Message}"
                };
            }
        }, ct);
    }

    /// <summary>
    /// Scans a folder and returns prediction results for all executable files.
    /// </summary>
    public async Task<FolderScanSummary> ScanFolderAsync(
        string folderPath,
        bool recursive,
        IProgress<(int current, int total, string file)>? progress,
        CancellationToken ct)
    {
        // Results go into a ConcurrentBag because the parallel body adds from many threads. Its
        // order is not the enumeration order.
        var sw = Stopwatch.StartNew();
        var results = new ConcurrentBag<FileScanResult>();

        await Task.Run(async () =>
        {
            ct.ThrowIfCancellationRequested();
            // A missing folder returns a summary with zero counts rather than an error.
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            List<string> executableFiles;
            try
            {
                // Same enumeration and access-denied fallback as EnumerateLocalMachineFilesAsync,
                // limited to the top folder when not recursive.
                executableFiles = Directory
                    .EnumerateFiles(folderPath, "*.*", searchOption)
                    .Where(f => ExecutableExtensions.Contains(Path.GetExtension(f)))
                    .ToList();
            }
            catch (UnauthorizedAccessException)
            {
                executableFiles = SafeEnumerateFiles(folderPath, recursive);
            }

            var total = executableFiles.Count;
            var current = 0;

            // Runs up to one scan per logical processor. Cancellation stops new files from
            // starting and makes ForEachAsync throw, so no partial summary is returned.
            await Parallel.ForEachAsync(
                executableFiles,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = ct
                },
                async (file, token) =>
                {
                    // Progress is reported when a file starts, not when it finishes, so current
                    // can reach total while the last scans still run. Reports come from several
                    // threads and may arrive out of order.
                    var c = Interlocked.Increment(ref current);
                    progress?.Report((c, total, file));
                    results.Add(await ScanFileAsync(file, token).ConfigureAwait(false));
                }).ConfigureAwait(false);
        }, ct);

        sw.Stop();

        // TotalFiles includes not-found and error entries, which count as unsigned. Blocked sums
        // WouldBeBlocked and BlockedByPolicy. Publishers are de-duplicated with the default
        // comparer and then sorted.
        return new FolderScanSummary
        {
            FolderPath = folderPath,
            TotalFiles = results.Count,
            SignedFiles = results.Count(r => r.IsSigned),
            UnsignedFiles = results.Count(r => !r.IsSigned),
            PredictedAllowed = results.Count(r => r.Prediction == FileScanPrediction.Allowed),
            PredictedBlocked = results.Count(r => r.Prediction is FileScanPrediction.WouldBeBlocked or FileScanPrediction.BlockedByPolicy),
            PredictedAudited = results.Count(r => r.Prediction == FileScanPrediction.WouldBeAudited),
            UniquePublishers = results
                .Where(r => !string.IsNullOrEmpty(r.Publisher))
                .Select(r => r.Publisher!)
                .Distinct()
                .OrderBy(p => p)
                .ToList(),
            ScanDuration = sw.Elapsed
        };
    }

    /// <summary>
    /// Picks the prediction in a fixed priority: recorded blocks, recorded audits, no active
    /// policy, signed-file checks, then the unsigned hash check. Event history therefore wins over
    /// current state; a file with two block events is BlockedByPolicy even when no policy is now
    /// detected.
    /// </summary>
    private static (FileScanPrediction Prediction, string Reason, string? Action) AnalyzeAgainstPolicy(
        WdacEnforcementState state,
        bool isSigned,
        string? publisher,
        string sha256,
        string filePath,
        WdacFileHistory? fileHistory)
    {
        // Check recent event history first
        if (fileHistory is { BlockCount: > 0 })
        {
            // Suggests a publisher rule only for signed files with a name. Everything else gets a
            // hash rule.
            var action = isSigned && !string.IsNullOrEmpty(publisher)
                ? "Add publisher to policy"
                : "Add hash rule to policy";
            return (
                FileScanPrediction.BlockedByPolicy,
                $"BLOCKED by WDAC policy ({fileHistory.BlockCount} blocks recorded)",
                action);
        }

        // Reached only with zero blocks, so a file with both kinds of events is reported as
        // blocked.
        if (fileHistory is { AuditCount: > 0 })
        {
            return (
                FileScanPrediction.WouldBeAudited,
                $"WOULD BE BLOCKED (audit mode) - {fileHistory.AuditCount} audits recorded",
                "Add to policy before enabling enforcement");
        }

        // If WDAC not enabled at all
        if (!state.IsWdacEnabled)
        {
            return (
                FileScanPrediction.Allowed,
                "No WDAC policy active - file would execute",
                null);
        }

        // Check trusted signers
        if (isSigned && !string.IsNullOrEmpty(publisher))
        {
            // Microsoft signing is typically whitelisted
            if (IsMicrosoftSigned(publisher))
            {
                return (
                    FileScanPrediction.Allowed,
                    "Signed by Microsoft (default trusted)",
                    null);
            }

            // Check if publisher is in trusted signers list
            if (state.TrustedSigners.Any(s => publisher.Contains(s, StringComparison.OrdinalIgnoreCase)))
            {
                // The trust-list match is a case-insensitive substring test, so an entry found
                // anywhere inside the publisher name counts.
                return (
                    FileScanPrediction.Allowed,
                    $"Signed by trusted publisher: {publisher}",
                    null);
            }

            // Without a trust match, enforcement mode alone decides between blocked and audited.
            // The unsigned branch below follows the same rule.
            if (!state.IsAuditMode)
            {
                return (
                    FileScanPrediction.WouldBeBlocked,
                    $"Signed by {publisher} - not in trust list (enforced)",
                    "Add publisher to policy");
            }

            return (
                FileScanPrediction.WouldBeAudited,
                $"Signed by {publisher} - not in trust list (audit mode)",
                "Add publisher to policy");
        }

        // Unsigned file
        if (state.TrustedHashes.Any(h => string.Equals(h, sha256, StringComparison.OrdinalIgnoreCase)))
        {
            return (
                FileScanPrediction.Allowed,
                "File hash is in trusted list",
                null);
        }

        if (!state.IsAuditMode)
        {
            return (
                FileScanPrediction.WouldBeBlocked,
                "Unsigned file - would be blocked (enforced)",
                "Sign the file or add hash rule");
        }

        return (
            FileScanPrediction.WouldBeAudited,
            "Unsigned file - would be blocked (audit mode)",
            "Sign the file or add hash rule");
    }

    /// <summary>
    /// Returns the cached map, or rebuilds it from Code Integrity events 3076 and 3077 from the
    /// last seven days, newest first, with at most 1000 records. Keys are lowercase hex SHA256, and
    /// lookups ignore case. Any exception while reading keeps the map built so far, and that map is
    /// cached like a complete one.
    /// </summary>
    private async Task<Dictionary<string, WdacFileHistory>> GetRecentEventsMapAsync(CancellationToken ct = default)
    {
        if (_recentEventsCache is not null && 
            DateTimeOffset.UtcNow - _recentEventsCacheTime < CacheDuration)
        {
            return _recentEventsCache;
        }

        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var map = new Dictionary<string, WdacFileHistory>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var query = new EventLogQuery(
                    "Microsoft-Windows-CodeIntegrity/Operational",
                    PathType.LogName,
                    "*[System[(EventID=3076 or EventID=3077)]]");

                // Reading newest first lets the loop stop at the first record older than the
                // cutoff.
                query.ReverseDirection = true;

                using var reader = new EventLogReader(query);
                // The hash is read by name: the file's flat SHA256, the digest the scan computes.
                using var flatHashSelector = new EventLogPropertySelector(new[] { "Event/EventData/Data[@Name='SHA256 Flat Hash']" });

                EventRecord? record;
                var count = 0;
                var cutoff = DateTimeOffset.UtcNow.AddDays(-7);

                // The limit counts every record inside the window, including those skipped below
                // for missing data.
                while (count < 1000) // Limit to 1000 events
                {
                    ct.ThrowIfCancellationRequested();
                    using var logRecord = reader.ReadEvent();
                    record = logRecord;
                    if (record is null)
                    {
                        break;
                    }

                    // A record without a timestamp is never treated as too old.
                    if (record.TimeCreated.HasValue && record.TimeCreated.Value < cutoff.DateTime)
                    {
                        break;
                    }

                    count++;

                    // Records with fewer than six properties are skipped. That makes the Count
                    // guards on the next lines always true.
                    if (record.Properties is null || record.Properties.Count < 6)
                    {
                        continue;
                    }

                    var filePath = record.Properties.Count > 1 ? record.Properties[1].Value?.ToString() ?? "" : "";
                    // A flat-hash value that is not a byte array gives an empty hash, and the
                    // record is skipped below.
                    var sha256 = ((EventLogRecord)record).GetPropertyValues(flatHashSelector)[0] is byte[] flatHash
                        ? Convert.ToHexString(flatHash).ToLowerInvariant() : "";
                    var publisher = record.Properties.Count > 3 ? record.Properties[3].Value?.ToString() ?? "" : "";

                    if (string.IsNullOrEmpty(sha256))
                    {
                        continue;
                    }

                    // ID 3077 counts as a block; every other record here, 3076, counts as an
                    // audit.
                    var isBlock = record.Id == 3077;
                    // A missing timestamp is recorded as the current time.
                    var timestamp = record.TimeCreated.HasValue
                        ? new DateTimeOffset(record.TimeCreated.Value)
                        : DateTimeOffset.UtcNow;

                    // Newest-first reading means the first record for a hash supplies path, name
                    // and publisher. Older records only add counts, and LastSeen keeps the newest
                    // time. Example: block, audit, block gives BlockCount 2 and AuditCount 1.
                    if (map.TryGetValue(sha256, out var existing))
                    {
                        map[sha256] = new WdacFileHistory
                        {
                            FilePath = existing.FilePath,
                            FileName = existing.FileName,
                            Sha256Hash = sha256,
                            Publisher = existing.Publisher,
                            BlockCount = existing.BlockCount + (isBlock ? 1 : 0),
                            AuditCount = existing.AuditCount + (isBlock ? 0 : 1),
                            LastSeen = timestamp > existing.LastSeen ? timestamp : existing.LastSeen
                        };
                    }
                    else
                    {
                        map[sha256] = new WdacFileHistory
                        {
                            FilePath = filePath,
                            FileName = Path.GetFileName(filePath),
                            Sha256Hash = sha256,
                            Publisher = publisher,
                            BlockCount = isBlock ? 1 : 0,
                            AuditCount = isBlock ? 0 : 1,
                            LastSeen = timestamp
                        };
                    }
                }
            }
            catch
            {
                // ignored
            }

            // Concurrent refreshes each build their own map, and the last assignment wins.
            _recentEventsCache = map;
            _recentEventsCacheTime = DateTimeOffset.UtcNow;
            return map;
        }, ct);
    }

    /// <summary>
    /// Reads the file once in 81920-byte chunks and feeds both digests, so each file is read from
    /// disk only once. The sharing flags let hashing proceed while other handles hold the file open
    /// for writing or deletion. Both results are lowercase hex.
    /// </summary>
    private static (string sha256, string sha1) ComputeHashes(string filePath)
    {
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan);

        var buffer = new byte[81920];
        int bytesRead;

        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            sha256.AppendData(buffer, 0, bytesRead);
            sha1.AppendData(buffer, 0, bytesRead);
        }

        return (
            Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant(),
            Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// Single-digest helper with the same lowercase hex format as ComputeHashes. A 32-byte digest
    /// becomes 64 characters.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha256.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Same format for SHA1. A 20-byte digest becomes 40 characters.
    /// </summary>
    private static string ComputeSha1(string filePath)
    {
        using var sha1 = SHA1.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha1.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Whitespace-only text counts as absent.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Returns the first CN= component with surrounding quotes removed. For example, O=Org,
    /// CN=Signer Name, C=US gives Signer Name. Null input throws into the catch and yields null.
    /// </summary>
    private static string? GetCommonName(string distinguishedName)
    {
        // Extract CN= part from distinguished name
        try
        {
            var parts = distinguishedName.Split(',');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed[3..].Trim('"');
                }
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive substring heuristic: the publisher counts as default-trusted when it
    /// contains the first word checked below, or both windows and component.
    /// </summary>
    private static bool IsMicrosoftSigned(string publisher)
    {
        if (string.IsNullOrEmpty(publisher))
        {
            return false;
        }

        var pub = publisher.ToLowerInvariant();
        return pub.Contains("microsoft") ||
               (pub.Contains("windows") && pub.Contains("component"));
    }

    /// <summary>
    /// Recursive walk used after a bulk enumeration hit access denied. Each directory lists its own
    /// files first and then recurses. A directory whose file listing fails contributes nothing,
    /// while a failed subdirectory listing keeps the files already gathered.
    /// </summary>
    private static List<string> SafeEnumerateFiles(string root, bool recursive)
    {
        var results = new List<string>();
        try
        {
            foreach (var file in Directory.GetFiles(root))
            {
                if (ExecutableExtensions.Contains(Path.GetExtension(file)))
                {
                    results.Add(file);
                }
            }

            if (recursive)
            {
                foreach (var dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        results.AddRange(SafeEnumerateFiles(dir, recursive: true));
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
        catch
        {
            // ignored
        }
        return results;
    }
}
