using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    /// <summary>
    /// Derives an <see cref="AppControlAggregationLevel"/> grouping from an already-paged,
    /// raw (file-grain) AppControl evidence result. Dalvoza expands a stored aggregated
    /// source (OtherSignedDetails Other-Signed-MSI rollup) back to raw rows at load
    /// (<c>AdvancedHuntingKqlBuilder.ExpandAggregatedAppControlEvent</c>), so grouping
    /// locally over raw rows reproduces what KQL would have computed.
    ///
    /// Approximation note: an ad-hoc <c>Create Display AdvancedHuntingEvents output table
    /// where AggregatedSource == true | project ...</c> RE-aggregates the events table, so
    /// an aggregated row's original DeviceIds collapse into the single synthetic aggregate
    /// device and counts become distinct-device counts of that synthetic set. The device
    /// OVERLAP between the raw and aggregated sources is therefore NOT preserved. Here we
    /// union the expanded device IDs locally instead (never over-counting cross-source
    /// overlap), which is the cleanest derivation available; the count is the number of
    /// distinct device IDs seen, falling back to <c>max(devices seen, aggregated-row DeviceCount)</c>
    /// when no IDs were seen or the ID union reached its cap. Callers should label the
    /// result as derived, not KQL-identical.
    /// </summary>
    public static class AppControlLocalAggregator
    {
        /// <summary>
        /// True when grouping the raw evidence at <paramref name="target"/> cannot
        /// contradict a stored aggregation <paramref name="source"/>: the target is
        /// at the same granularity as (or finer than) what was already collapsed.
        /// </summary>
        public static bool CanDeriveLocally(AppControlAggregationLevel? source, AppControlAggregationLevel target)
            => !source.HasValue || target <= source.Value;

        public static List<AdvancedHuntingEvent> Aggregate(IEnumerable<AdvancedHuntingEvent> rows, AppControlAggregationLevel level)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            // Keys compare case-insensitively, so rows differing only in letter case share a
            // bucket.
            var buckets = new Dictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in rows)
            {
                // Null rows are skipped rather than failing the whole aggregation.
                if (e == null)
                {
                    continue;
                }
                var key = BuildKey(e, level);
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    // The first row seen for a key supplies every descriptive field of the output
                    // row; fields outside the key may differ among later rows and are not merged.
                    bucket = new Bucket(e, level);
                    buckets[key] = bucket;
                }
                bucket.Add(e);
            }

            // Ties on both counts keep no defined order beyond that of dictionary enumeration.
            return buckets.Values
                .Select(b => b.ToRow())
                .OrderByDescending(r => r.DeviceCount ?? 0)
                .ThenByDescending(r => r.EventCount ?? 0)
                .ToList();
        }

        private static string BuildKey(AdvancedHuntingEvent e, AppControlAggregationLevel level)
        {
            switch (level)
            {
                case AppControlAggregationLevel.Publisher:
                    return Join(ie(e.PublisherName), ie(e.IssuerName));
                case AppControlAggregationLevel.Product:
                    return Join(ie(e.PublisherName), ie(e.IssuerName), ie(e.ProductName));
                case AppControlAggregationLevel.FileIdentity:
                    // OriginalFileName is preferred, so renamed copies of one binary group
                    // together; FileName is used only when it is blank.
                    return Join(
                        ie(e.PublisherName),
                        ie(e.IssuerName),
                        string.IsNullOrWhiteSpace(e.OriginalFileName) ? ie(e.FileName) : ie(e.OriginalFileName));
                case AppControlAggregationLevel.FileAndPath:
                    // The folder is normalised before keying so one program under different user
                    // profiles forms one group.
                    return Join(ie(e.PublisherName), ie(e.IssuerName), ie(e.FileName), NormalizeUserPath(ie(e.FolderPath)));
                default:
                    // Any other level keys on the full file identity including hash and path,
                    // which keeps rows at file grain.
                    return Join(ie(e.SHA256), ie(e.FileName), ie(e.FolderPath), ie(e.PublisherName), ie(e.IssuerName));
            }
        }

        /// <summary>
        /// Parts are joined with the unit-separator character, which is unlikely in names or paths,
        /// so adjacent fields cannot run together into a false match.
        /// </summary>
        private static string Join(params string[] parts) => string.Join("\u001F", parts);

        /// <summary>
        /// User-profile path normalisation for FileAndPath: the same binary under
        /// different <c>%USERPROFILE%</c> roots must not look Variable. Collapses the
        /// profile SID/segment only; the per-user segment is wildcarded so the
        /// meaningful per-profile path (apps, downloads) still separates.
        /// </summary>
        internal static string NormalizeUserPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            const string marker = "\\Users\\";
            var idx = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return path;
            }

            var afterUsers = idx + marker.Length;
            var nextSep = path.IndexOf('\\', afterUsers);
            if (nextSep < 0)
            {
                // A path ending in the profile name itself collapses to the bare wildcard.
                return path.Substring(0, afterUsers) + "*";
            }

            // Only the first segment after \Users\ is replaced. Example:
            // C:\Users\alice\AppData\x.exe becomes C:\Users\*\AppData\x.exe.
            return path.Substring(0, afterUsers) + "*" + path.Substring(nextSep);
        }

        /// <summary>
        /// Null becomes empty and whitespace is trimmed, so null, empty and padded values key
        /// identically.
        /// </summary>
        internal static string ie(string s) => (s ?? "").Trim();

        private sealed class Bucket
        {
            private readonly HashSet<string> _devices = new(StringComparer.OrdinalIgnoreCase);
            private readonly AdvancedHuntingEvent _first;
            private readonly AppControlAggregationLevel _level;
            private long _events;
            private long _aggregatedDeviceFloor;
            private bool _sawAggregated;
            private DateTime? _latest;

            public Bucket(AdvancedHuntingEvent first, AppControlAggregationLevel level)
            {
                _first = first;
                _level = level;
            }

            public void Add(AdvancedHuntingEvent e)
            {
                // An aggregated row stands for EventCount events, at least 1 even when the count
                // is missing or zero or below; a raw row is one event. Example: raw, raw,
                // aggregated(EventCount 5) gives 7.
                _events += e.AggregatedSource ? Math.Max(1, e.EventCount ?? 1) : 1;
                // Every insert is gated on the cap so memory per bucket stays bounded; IDs past
                // the cap are dropped and ToRow then falls back to the floor.
                if (!string.IsNullOrWhiteSpace(e.DeviceId) && _devices.Count < DeviceIdUnionCap)
                {
                    _devices.Add(e.DeviceId);
                }

                foreach (var id in e.DeviceIds)
                {
                    if (_devices.Count >= DeviceIdUnionCap)
                    {
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        _devices.Add(id);
                    }
                }

                if (e.AggregatedSource)
                {
                    // Pre-aggregated rows carry a KQL-approximate distinct-device count
                    // (see the type-level note); keep it as a fallback in case the expanded
                    // device IDs are not present.
                    _sawAggregated = true;
                    // The largest reported DeviceCount is kept rather than the sum, because
                    // aggregated rows in one bucket may describe overlapping devices.
                    _aggregatedDeviceFloor = Math.Max(_aggregatedDeviceFloor, e.DeviceCount ?? 0);
                }

                // Rows without a timestamp never move the latest time; if none has one, ToRow
                // falls back to the first row's value, which is then also null.
                if (e.Timestamp is { } ts && (_latest == null || ts > _latest.Value))
                {
                    _latest = ts;
                }
            }

            public AdvancedHuntingEvent ToRow()
            {
                // Exact distinct count only when the ID union is non-empty and below the cap; at
                // the cap the union is truncated, so the larger of it and the aggregated-row floor
                // is used. Example: 5000 IDs capped with a floor of 7200 reports 7200.
                var devCount = _devices.Count > 0 && _devices.Count < DeviceIdUnionCap
                    ? _devices.Count
                    : Math.Max(_devices.Count, _aggregatedDeviceFloor);
                // With no device IDs and only aggregated rows, the floor is the only device
                // evidence; with neither, the count stays 0.
                if (devCount == 0 && _sawAggregated)
                {
                    devCount = _aggregatedDeviceFloor;
                }

                var row = new AdvancedHuntingEvent
                {
                    Timestamp = _latest ?? _first.Timestamp,
                    DeviceId = "",
                    DeviceName = "",
                    ActionType = _first.ActionType,
                    FileName = _first.FileName,
                    FolderPath = _level == AppControlAggregationLevel.FileAndPath
                        ? NormalizeUserPath(_first.FolderPath ?? "")
                        : _first.FolderPath,
                    SHA1 = _first.SHA1,
                    SHA256 = _first.SHA256,
                    IssuerName = _first.IssuerName,
                    IssuerTBSHash = _first.IssuerTBSHash,
                    PublisherName = _first.PublisherName,
                    PublisherTBSHash = _first.PublisherTBSHash,
                    AuthenticodeHash = _first.AuthenticodeHash,
                    PolicyId = _first.PolicyId,
                    PolicyName = _first.PolicyName,
                    OriginalFileName = _first.OriginalFileName,
                    ProductName = _first.ProductName,
                    InternalName = _first.InternalName,
                    FileDescription = _first.FileDescription,
                    FileVersion = _first.FileVersion,
                    EtwCorrelationId = _first.SHA256,
                    DeviceCount = devCount,
                    EventCount = _events,
                    AggregatedSource = true
                };
                // The row carries the possibly capped ID union, letting a re-aggregation union
                // devices again instead of summing counts.
                row.DeviceIds.AddRange(_devices);
                return row;
            }
        }

        private const int DeviceIdUnionCap = 5000;
    }
}
