/*
 * Hashes a file's contents with SHA-256 and returns the digest as uppercase hex with no dashes, or
 * the fixed text "(hash error)" when opening or reading the file throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        private static string ComputeSha256Hex(string path)
        {
            try
            {
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(path);
                var hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "");
            }
            catch
            {
                return "(hash error)";
            }
        }
    }
}
