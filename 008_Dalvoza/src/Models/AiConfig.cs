using System.IO;
using System.Text.Json;

namespace Dalvoza.Models
{
    /// <summary>
    /// Persisted Azure OpenAI connection settings, stored as JSON at the path passed in by the caller.
    /// </summary>
    public sealed class AiConfig
    {
        /// <summary>Where the API key is kept: encrypted into this file, or in Azure Key Vault.</summary>
        public AiKeyStorageMode KeyMode { get; set; }

        public string Endpoint { get; set; } = "";
        public string Deployment { get; set; } = "";
        public string EncryptedKey { get; set; } = "";

        public string VaultUrl { get; set; } = "";
        public string VaultSecretName { get; set; } = "";
        public string? VaultSecretVersion { get; set; }

        /// <summary>Client ID of a user-assigned managed identity to read the key with. Empty = the VM's system-assigned identity.</summary>
        public string? VaultClientId { get; set; }

        public AiAuthMode AuthMode { get; set; }

        /// <summary>Entra tenant.</summary>
        public string? TenantId { get; set; }

        /// <summary>Client ID of a user-assigned managed identity to call Azure OpenAI as. Empty = the VM's system-assigned identity. Only for AuthMode = ManagedIdentity.</summary>
        public string? ManagedIdentityClientId { get; set; }

        /// <summary>
        /// Property names are the JSON keys. Renaming one makes older files load that field at its
        /// default, because System.Text.Json skips keys it doesn't recognise.
        /// </summary>
        public static AiConfig Load(string path)
        {
            // A missing file is not an error. It yields all defaults, so a first run starts
            // unconfigured instead of throwing.
            if (!File.Exists(path)) return new AiConfig();
            string json = File.ReadAllText(path);
            // The file holding the JSON literal null deserializes to null, so fall back to
            // defaults. Malformed JSON still throws.
            return JsonSerializer.Deserialize<AiConfig>(json) ?? new AiConfig();
        }

        public void Save(string path)
        {
            // File.WriteAllText fails when the folder doesn't exist, so create it first. This does
            // nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole file with every property, including empty ones.
            File.WriteAllText(path, json);
        }
    }
}
