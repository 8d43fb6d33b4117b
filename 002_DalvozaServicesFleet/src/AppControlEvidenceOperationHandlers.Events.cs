using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

internal static partial class AppControlEvidenceOperationHandlers
{
    /// <summary>
    /// GetAppControlEvents: the code integrity audit (3076) and block (3077) events of the last
    /// <see cref="AppControlEventsResult.WindowDays"/> days, each with the signer that its
    /// signature-information event (3089, same activity) names, and the events of one file within
    /// two seconds of each other merged into one group, newest group first.
    /// </summary>
    internal sealed class AppControlEvents : IFleetOperationHandler
    {
        private const int Audit = 3076;
        private const int Block = 3077;
        private const int SignatureInformation = 3089;
        private const int MaxRead = 5_000;
        private static readonly TimeSpan SameRun = TimeSpan.FromSeconds(2);

        private readonly TimeProvider _time;
        private readonly Func<IReadOnlyDictionary<string, string>> _devices;

        internal AppControlEvents(TimeProvider time, Func<IReadOnlyDictionary<string, string>> devices)
        {
            _time = time;
            _devices = devices;
        }

        public static AppControlEvents Create() => new(TimeProvider.System, Devices);

        public string Operation => FleetOperations.GetAppControlEvents;

        public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() =>
        {
            var start = _time.GetUtcNow().AddDays(-AppControlEventsResult.WindowDays);
            var events = HealthSignalsHandler.ReadEvents(HealthSignalsHandler.CodeIntegrityLog, null, [Audit, Block, SignatureInformation],
                start, MaxRead, true, cancellationToken, out var cut);
            return JsonSerializer.Serialize(events is null
                ? new AppControlEventsResult { WindowStartUtc = start }
                : Summarize(events, start, _devices(), cut), FleetJson.Options);
        }, cancellationToken);

        internal static AppControlEventsResult Summarize(IReadOnlyList<LoggedEvent> events, DateTimeOffset start,
            IReadOnlyDictionary<string, string> devices, bool cut)
        {
            // Read newest first, so the last of an activity's signatures is its first: the file's own signer.
            var signers = events.Where(e => e.Id == SignatureInformation && e.ActivityId is not null)
                .GroupBy(e => e.ActivityId).ToDictionary(g => g.Key!.Value, g => g.Last().Data);
            var verdicts = events.Where(e => e.Id is Audit or Block).OrderBy(e => e.Time).ToList();
            var groups = new List<AppControlEventGroup>();
            foreach (var verdict in verdicts)
            {
                var row = Row(verdict, signers.GetValueOrDefault(verdict.ActivityId ?? Guid.Empty), devices);
                var index = groups.FindLastIndex(g => string.Equals(g.Path, row.Path, StringComparison.OrdinalIgnoreCase)
                    && row.FirstSeenUtc - g.LastSeenUtc <= SameRun);
                if (index < 0) groups.Add(row);
                else groups[index] = Merge(groups[index], row);
            }

            var newest = groups.OrderByDescending(g => g.LastSeenUtc).ToList();
            var kept = Fit(newest.Take(AppControlEventsResult.MaxGroups).ToList(),
                list => new AppControlEventsResult { Available = true, Groups = list });
            return new AppControlEventsResult
            {
                Available = true,
                WindowStartUtc = start,
                EventsRead = verdicts.Count,
                Truncated = cut || kept.Count < newest.Count,
                Groups = kept
            };
        }

        private static AppControlEventGroup Row(LoggedEvent verdict, IReadOnlyDictionary<string, string>? signer, IReadOnlyDictionary<string, string> devices)
        {
            string? Value(IReadOnlyDictionary<string, string>? data, string name) =>
                data?.GetValueOrDefault(name) is { } text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
            var path = RedactPath(DrivePath(Value(verdict.Data, "File Name"), devices));
            return new AppControlEventGroup
            {
                Day = verdict.Time.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Kind = "Blocked",
                Channel = "CodeIntegrity",
                FileName = path is null ? null : AsrEventsHandler.FileName(path),
                Path = path,
                Sha256 = Value(verdict.Data, "SHA256 Flat Hash")?.ToLowerInvariant(),
                AuthenticodeSha256 = Value(verdict.Data, "SHA256 Hash"),
                Issuer = Value(signer, "IssuerName"),
                IssuerTbsHash = Value(signer, "IssuerTBSHash"),
                PublisherTbsHash = Value(signer, "PublisherTBSHash"),
                Product = Value(verdict.Data, "ProductName"),
                OriginalFileName = Value(verdict.Data, "OriginalFileName"),
                FileVersion = Value(verdict.Data, "FileVersion"),
                PolicyId = Value(verdict.Data, "PolicyGUID") ?? Value(verdict.Data, "PolicyID"),
                PolicyName = Value(verdict.Data, "PolicyName"),
                Process = RedactPath(DrivePath(Value(verdict.Data, "Process Name"), devices)),
                Count = 1,
                FirstSeenUtc = verdict.Time,
                LastSeenUtc = verdict.Time
            };
        }

        // A later event of the same run adds whatever the first did not carry.
        private static AppControlEventGroup Merge(AppControlEventGroup group, AppControlEventGroup row) => group with
        {
            Sha256 = group.Sha256 ?? row.Sha256,
            AuthenticodeSha256 = group.AuthenticodeSha256 ?? row.AuthenticodeSha256,
            Issuer = group.Issuer ?? row.Issuer,
            IssuerTbsHash = group.IssuerTbsHash ?? row.IssuerTbsHash,
            PublisherTbsHash = group.PublisherTbsHash ?? row.PublisherTbsHash,
            Product = group.Product ?? row.Product,
            OriginalFileName = group.OriginalFileName ?? row.OriginalFileName,
            FileVersion = group.FileVersion ?? row.FileVersion,
            PolicyId = group.PolicyId ?? row.PolicyId,
            PolicyName = group.PolicyName ?? row.PolicyName,
            Process = group.Process ?? row.Process,
            Count = group.Count + row.Count,
            LastSeenUtc = row.LastSeenUtc
        };

        /// <summary>A \Device\HarddiskVolumeN path as its drive letter's, so that the account folder in it can be redacted.</summary>
        internal static string? DrivePath(string? path, IReadOnlyDictionary<string, string> devices)
        {
            foreach (var (device, drive) in devices)
            {
                if (path is not null && path.StartsWith(device + @"\", StringComparison.OrdinalIgnoreCase))
                    return drive + path[device.Length..];
            }

            return path;
        }

        // Each drive letter's device, e.g. \Device\HarddiskVolume3 for C:.
        private static IReadOnlyDictionary<string, string> Devices()
        {
            var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var target = new char[1024];
            foreach (var drive in Environment.GetLogicalDrives().Select(d => d.TrimEnd('\\')))
            {
                if (QueryDosDevice(drive, target, target.Length) > 0)
                    devices[new string(target, 0, Array.IndexOf(target, '\0'))] = drive;
            }

            return devices;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string deviceName, char[] targetPath, int max);
    }
}
