using System.Windows;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>
/// Edits the AI connection kept by <see cref="AiConfigStorage"/>: endpoint, deployment, how the
/// service is signed in to and where the API key is kept. A typed key is encrypted on save and
/// never shown again; an empty box keeps the stored key.
/// </summary>
public partial class AiSettingsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly AiConfig _config;

    public AiSettingsWindow()
    {
        InitializeComponent();
        _config = AiConfigStorage.Load();

        AuthModeCombo.ItemsSource = Enum.GetValues<AiAuthMode>();
        KeyModeCombo.ItemsSource = new[] { AiKeyStorageMode.DpapiUser, AiKeyStorageMode.DpapiMachine, AiKeyStorageMode.AzureKeyVault, AiKeyStorageMode.EntraSignIn };

        EndpointBox.Text = _config.Endpoint;
        DeploymentBox.Text = _config.Deployment;
        AuthModeCombo.SelectedItem = _config.AuthMode;
        KeyModeCombo.SelectedItem = _config.KeyMode;
        VaultUrlBox.Text = _config.VaultUrl;
        VaultSecretNameBox.Text = _config.VaultSecretName;
        TenantIdBox.Text = _config.TenantId ?? "";
        ManagedIdentityClientIdBox.Text = _config.ManagedIdentityClientId ?? "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _config.Endpoint = EndpointBox.Text.Trim();
            _config.Deployment = DeploymentBox.Text.Trim();
            _config.AuthMode = AuthModeCombo.SelectedItem is AiAuthMode auth ? auth : AiAuthMode.Default;
            var keyMode = KeyModeCombo.SelectedItem is AiKeyStorageMode mode ? mode : AiKeyStorageMode.DpapiUser;
            _config.VaultUrl = VaultUrlBox.Text.Trim();
            _config.VaultSecretName = VaultSecretNameBox.Text.Trim();
            _config.TenantId = string.IsNullOrWhiteSpace(TenantIdBox.Text) ? null : TenantIdBox.Text.Trim();
            _config.ManagedIdentityClientId = string.IsNullOrWhiteSpace(ManagedIdentityClientIdBox.Text) ? null : ManagedIdentityClientIdBox.Text.Trim();

            // Key Vault keeps the key in the vault, so SetDpapiKey scrubs any stored copy; another
            // mode with a typed key encrypts it, and an empty box keeps what is stored.
            if (keyMode == AiKeyStorageMode.AzureKeyVault || ApiKeyBox.Password.Length > 0)
                AiConfigStorage.SetDpapiKey(_config, ApiKeyBox.Password, keyMode);
            _config.KeyMode = keyMode;

            AiConfigStorage.Save(_config);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save the AI settings: " + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
