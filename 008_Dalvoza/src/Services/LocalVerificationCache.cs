using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>Remembers what the LOCAL verifier has already established, keyed by file SHA-256.
///
/// <para>Definitive outcomes (verified / unsigned) are kept for 90 days, all others for one day;
/// `Clear()` wipes the whole cache.</para></summary>
public static class LocalVerificationCache
{
    private static readonly TimeSpan DefinitiveTtl = TimeSpan.FromDays(90);
    private static readonly TimeSpan TransientTtl = TimeSpan.FromDays(1);

    private static readonly object Gate = new();
    private static ConcurrentDictionary<string, Entry> _entries; // null = not yet loaded

    /// <summary>Per-user (local) rather than roaming.</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "AppControl", "local-verification-cache.json");

    private static ConcurrentDictionary<string, Entry> Entries()
    {
        if (_entries != null) return _entries;
        lock (Gate)
        {
            if (_entries != null) return _entries;
            // Keys match whatever the hex case; the deserialized dictionary compares keys exactly,
            // so its pairs are copied in.
            var loaded = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath))
                             ?? new Dictionary<string, Entry>())
                        loaded[pair.Key] = pair.Value;
            }
            catch (Exception)
            {
                // An unreadable cache is just a cache miss — never fatal, never a reason to block a scan.
            }
            // Set even when loading failed, so a bad file is not re-read on every call and the
            // next Save replaces it.
            return _entries = loaded;
        }
    }

    private static bool IsDefinitive(LocalVerificationStatus s) =>
        s is LocalVerificationStatus.Verified or LocalVerificationStatus.Unsigned;

    /// <summary>Null on miss or when an expired/transient entry lapses — the caller then runs the live verifier.</summary>
    public static LocalVerificationResult TryGet(string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256) || !Entries().TryGetValue(sha256.Trim(), out var e)) return null;
        // Expired entries are ignored, not removed. Example: a Verified entry checked 91 days ago
        // misses, and so does a transient one checked 25 hours ago.
        if (DateTime.UtcNow - e.CheckedUtc > (IsDefinitive(e.Status) ? DefinitiveTtl : TransientTtl)) return null;
        // A signer is rebuilt only when a publisher name or issuer TBS hash was stored; other
        // signer fields alone give no signer.
        var signer = string.IsNullOrWhiteSpace(e.IssuerTBSHash) && string.IsNullOrWhiteSpace(e.PublisherName)
            ? null
            : new AdvancedHuntingSigner
            {
                PublisherName = e.PublisherName, PublisherTBSHash = e.PublisherTBSHash,
                IssuerName = e.IssuerName, IssuerTBSHash = e.IssuerTBSHash,
                Source = e.SignerSource, VerifiedOnDevice = e.VerifiedOnDevice, VerifiedAtUtc = e.VerifiedAtUtc,
            };
        return new LocalVerificationResult(e.Status, e.Detail, signer, e.FilePath, sha256)
        {
            OriginalFileName = e.OriginalFileName, FileVersion = e.FileVersion, ProductName = e.ProductName, InternalName = e.InternalName,
        };
    }

    public static void Put(string sha256, LocalVerificationResult r)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return;
        // Replacing an entry restarts its expiry. This only changes memory; nothing reaches disk
        // until Save.
        Entries()[sha256.Trim()] = new Entry
        {
            Status = r.Status, Detail = r.Detail, FilePath = r.FilePath,
            PublisherName = r.Signer?.PublisherName, PublisherTBSHash = r.Signer?.PublisherTBSHash,
            IssuerName = r.Signer?.IssuerName, IssuerTBSHash = r.Signer?.IssuerTBSHash,
            SignerSource = r.Signer?.Source ?? SignerSource.Unknown,
            VerifiedOnDevice = r.Signer?.VerifiedOnDevice, VerifiedAtUtc = r.Signer?.VerifiedAtUtc,
            OriginalFileName = r.OriginalFileName, FileVersion = r.FileVersion, ProductName = r.ProductName, InternalName = r.InternalName,
            CheckedUtc = DateTime.UtcNow,
        };
    }

    /// <summary>Atomic write: a crash mid-save must never leave the cache half-written — and the loader's
    /// corrupt-file recovery would then silently discard every entry, turning the cache into dead weight.</summary>
    public static void Save()
    {
        if (_entries == null) return; // nothing was ever touched; don't materialise an empty file
        try
        {
            // Keeps two saves from writing the same temp file at once; Put does not take this
            // lock.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new Dictionary<string, Entry>(_entries, StringComparer.OrdinalIgnoreCase)));
                // The temp file is complete before one move replaces the cache; any failure leaves
                // the earlier file in place.
                File.Move(tmp, FilePath, true);
            }
        }
        catch (Exception) { }
    }

    /// <summary>Drops every entry and deletes the cache file.</summary>
    public static void Clear()
    {
        // Loads the file first if nothing was loaded yet; a later Save then writes an empty cache.
        Entries().Clear();
        try { File.Delete(FilePath); }
        catch (Exception) { }
    }

    /// <summary>
    /// Property names are the JSON keys. Renaming one makes stored files read that field as its
    /// default; a missing CheckedUtc reads as DateTime.MinValue, so the entry counts as expired.
    /// </summary>
    public sealed class Entry
    {
        public LocalVerificationStatus Status { get; set; }
        public string Detail { get; set; } = "";
        public string FilePath { get; set; }
        public string PublisherName { get; set; }
        public string PublisherTBSHash { get; set; }
        public string IssuerName { get; set; }
        public string IssuerTBSHash { get; set; }
        public SignerSource SignerSource { get; set; }
        public string VerifiedOnDevice { get; set; }
        public DateTime? VerifiedAtUtc { get; set; }
        public string OriginalFileName { get; set; }
        public string FileVersion { get; set; }
        public string ProductName { get; set; }
        public string InternalName { get; set; }
        public DateTime CheckedUtc { get; set; }
    }
}
