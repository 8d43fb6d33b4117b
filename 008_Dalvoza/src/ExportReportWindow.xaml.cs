/*
 * Shows a modal dialog for choosing report export options. The constructor loads saved options and
 * copies them into the radio buttons and checkboxes. Export reads the controls back into a new
 * options object, checks it, saves it and closes with a positive result. Cancel closes with a
 * negative result and leaves Options as loaded. The caller reads Options and Confirmed after the
 * dialog closes. The window is its own DataContext, so its status properties raise PropertyChanged
 * for XAML bindings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza
{
    /// <summary>
    /// Export options dialog. WPF-UI FluentWindow.
    /// </summary>
    public partial class ExportReportWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bindable properties below; their setters raise PropertyChanged on
        /// every assignment, even when the value does not change.
        /// </summary>
        private bool _isBusy;
        private bool _isStatusVisible;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Holds the loaded preferences until a successful Export replaces it with the values read
        /// from the controls; the private setter keeps changes inside the dialog.
        /// </summary>
        public ExportOptions Options { get; private set; }
        /// <summary>
        /// Becomes true only after Export passes validation and the options are saved.
        /// </summary>
        public bool Confirmed { get; private set; }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(); }
        }

        public bool IsStatusVisible
        {
            get => _isStatusVisible;
            set { _isStatusVisible = value; OnPropertyChanged(); }
        }

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public ExportReportWindow()
        {
            InitializeComponent();
            DragTitleBar.Attach(this, true);

            Options = ExportPreferencesStore.Load();
            // Set before ApplyOptionsToUi so bindings to StatusMessage and IsStatusVisible resolve
            // against this window.
            DataContext = this;
            ApplyOptionsToUi(Options);
        }

        private void ApplyOptionsToUi(ExportOptions o)
        {
            // Format is a flags value, so the combined Pdf | Html maps to the "both" radio; any
            // other value, including None, falls back to PDF so that one format radio is always
            // checked.
            switch (o.Format)
            {
                case ExportFormat.Pdf:  FormatPdfRadio.IsChecked = true; break;
                case ExportFormat.Html: FormatHtmlRadio.IsChecked = true; break;
                case ExportFormat.Pdf | ExportFormat.Html: FormatBothRadio.IsChecked = true; break;
                default: FormatPdfRadio.IsChecked = true; break;
            }

            // Each redaction flag is tested on its own, so any mix of the four checkboxes can be
            // restored.
            RedactMachineCheck.IsChecked = o.Redaction.HasFlag(RedactionOptions.MachineName);
            RedactUpnCheck.IsChecked = o.Redaction.HasFlag(RedactionOptions.Upn);
            RedactIpCheck.IsChecked = o.Redaction.HasFlag(RedactionOptions.IpAddresses);
            RedactSerialCheck.IsChecked = o.Redaction.HasFlag(RedactionOptions.SerialNumber);

            IncludeJsonCheck.IsChecked = o.IncludeJsonSnapshot;
            IncludeAiSummaryCheck.IsChecked = o.IncludeAiSummary;
            AiFocusSecurityCheck.IsChecked = o.AiSummaryFocus.HasFlag(AiSummaryFocus.Security);
            AiFocusTroubleshootingCheck.IsChecked = o.AiSummaryFocus.HasFlag(AiSummaryFocus.Troubleshooting);
            OpenWhenDoneCheck.IsChecked = o.OpenWhenDone;
            RevealExplorerCheck.IsChecked = o.RevealInExplorer;

            SecDashboard.IsChecked = o.Sections.HasFlag(ExportSections.Dashboard);
            SecSystemInfo.IsChecked = o.Sections.HasFlag(ExportSections.SystemInfo);
            SecStorage.IsChecked = o.Sections.HasFlag(ExportSections.Storage);
            SecDefenderStatus.IsChecked = o.Sections.HasFlag(ExportSections.DefenderStatus);
            SecDeviceGuard.IsChecked = o.Sections.HasFlag(ExportSections.DeviceGuard);
            SecAppControlStatus.IsChecked = o.Sections.HasFlag(ExportSections.AppControlStatus);
            SecIntune.IsChecked = o.Sections.HasFlag(ExportSections.IntuneEnrollment);
            SecFirewallProfiles.IsChecked = o.Sections.HasFlag(ExportSections.FirewallProfiles);
            SecDeviceControlPolicy.IsChecked = o.Sections.HasFlag(ExportSections.DeviceControlPolicy);
            SecWfp.IsChecked = o.Sections.HasFlag(ExportSections.WfpFilters);
            SecNotes.IsChecked = o.Sections.HasFlag(ExportSections.CollectionNotes);
            SecFirewallEvents.IsChecked = o.Sections.HasFlag(ExportSections.FirewallEvents);
            SecDeviceControlEvents.IsChecked = o.Sections.HasFlag(ExportSections.DeviceControlEvents);
            SecAppControlEvents.IsChecked = o.Sections.HasFlag(ExportSections.AppControlEvents);
            SecDefenderPolicies.IsChecked = o.Sections.HasFlag(ExportSections.DefenderPolicies);
            SecDefenderLogs.IsChecked = o.Sections.HasFlag(ExportSections.DefenderLogs);
            SecWdac.IsChecked = o.Sections.HasFlag(ExportSections.WdacPolicies);
            SecAh.IsChecked = o.Sections.HasFlag(ExportSections.AdvancedHunting);
            SecFleet.IsChecked = o.Sections.HasFlag(ExportSections.FleetImpact);
            SecScanner.IsChecked = o.Sections.HasFlag(ExportSections.ImpactScanner);
        }

        private ExportOptions ReadOptionsFromUi()
        {
            // Starts from a clone so settings that have no control here carry over from the loaded
            // options, and Options itself is only replaced when Export succeeds.
            var o = Options.Clone();
            // The "both" radio takes priority, then HTML, then PDF, so the format read here is
            // always one of three values and never None.
            o.Format = FormatBothRadio.IsChecked == true ? ExportFormat.Pdf | ExportFormat.Html
                : FormatHtmlRadio.IsChecked == true ? ExportFormat.Html
                : ExportFormat.Pdf;

            // Starts from None and ORs in each checked box; for example, checking machine name and
            // IP gives MachineName | IpAddresses. "== true" treats an indeterminate (null)
            // checkbox as unchecked.
            var red = RedactionOptions.None;
            if (RedactMachineCheck.IsChecked == true) red |= RedactionOptions.MachineName;
            if (RedactUpnCheck.IsChecked == true) red |= RedactionOptions.Upn;
            if (RedactIpCheck.IsChecked == true) red |= RedactionOptions.IpAddresses;
            if (RedactSerialCheck.IsChecked == true) red |= RedactionOptions.SerialNumber;
            o.Redaction = red;

            o.IncludeJsonSnapshot = IncludeJsonCheck.IsChecked == true;
            o.IncludeAiSummary = IncludeAiSummaryCheck.IsChecked == true;
            var focus = AiSummaryFocus.None;
            if (AiFocusSecurityCheck.IsChecked == true) focus |= AiSummaryFocus.Security;
            if (AiFocusTroubleshootingCheck.IsChecked == true) focus |= AiSummaryFocus.Troubleshooting;
            // If neither focus box is checked, Security is stored as the default, so the saved
            // focus is never None.
            o.AiSummaryFocus = focus == AiSummaryFocus.None ? AiSummaryFocus.Security : focus;
            o.OpenWhenDone = OpenWhenDoneCheck.IsChecked == true;
            o.RevealInExplorer = RevealExplorerCheck.IsChecked == true;

            var sec = ExportSections.None;
            // This local function captures sec and ORs in the flag when its checkbox is checked.
            void Add(System.Windows.Controls.CheckBox cb, ExportSections flag) { if (cb.IsChecked == true) sec |= flag; }
            Add(SecDashboard, ExportSections.Dashboard);
            Add(SecSystemInfo, ExportSections.SystemInfo);
            Add(SecStorage, ExportSections.Storage);
            Add(SecDefenderStatus, ExportSections.DefenderStatus);
            Add(SecDeviceGuard, ExportSections.DeviceGuard);
            Add(SecAppControlStatus, ExportSections.AppControlStatus);
            Add(SecIntune, ExportSections.IntuneEnrollment);
            Add(SecFirewallProfiles, ExportSections.FirewallProfiles);
            Add(SecDeviceControlPolicy, ExportSections.DeviceControlPolicy);
            Add(SecWfp, ExportSections.WfpFilters);
            Add(SecNotes, ExportSections.CollectionNotes);
            Add(SecFirewallEvents, ExportSections.FirewallEvents);
            Add(SecDeviceControlEvents, ExportSections.DeviceControlEvents);
            Add(SecAppControlEvents, ExportSections.AppControlEvents);
            Add(SecDefenderPolicies, ExportSections.DefenderPolicies);
            Add(SecDefenderLogs, ExportSections.DefenderLogs);
            Add(SecWdac, ExportSections.WdacPolicies);
            Add(SecAh, ExportSections.AdvancedHunting);
            Add(SecFleet, ExportSections.FleetImpact);
            Add(SecScanner, ExportSections.ImpactScanner);
            o.Sections = sec;

            return o;
        }

        private void SelectAllSections_Click(object sender, RoutedEventArgs e) => SetAllSectionChecks(true);
        private void ClearAllSections_Click(object sender, RoutedEventArgs e) => SetAllSectionChecks(false);

        private void SetAllSectionChecks(bool val)
        {
            // Lists the same twenty section checkboxes as ApplyOptionsToUi and ReadOptionsFromUi,
            // so a new section needs a checkbox in all three places.
            foreach (var cb in new[]
            {
                SecDashboard, SecSystemInfo, SecStorage, SecDefenderStatus, SecDeviceGuard, SecAppControlStatus,
                SecIntune, SecFirewallProfiles, SecDeviceControlPolicy, SecWfp,
                SecNotes, SecFirewallEvents, SecDeviceControlEvents, SecAppControlEvents,
                SecDefenderPolicies, SecDefenderLogs, SecWdac, SecAh, SecFleet, SecScanner
            })
            {
                cb.IsChecked = val;
            }
        }

        /// <summary>
        /// Nothing is saved, so the stored preferences stay as they were before the dialog opened.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            Options = ReadOptionsFromUi();
            // Rejects a missing format, or a selection with no sections and no AI summary. For
            // example, clearing every section while keeping the AI summary still passes and yields
            // the cover page alone. On rejection the window stays open and nothing is saved.
            if (Options.Format == ExportFormat.None || (Options.Sections == ExportSections.None && !Options.IncludeAiSummary))
            {
                StatusMessage = "Choose at least one format, and either a section or the Dalvoza AI cover page.";
                IsStatusVisible = true;
                return;
            }
            // Saving only after validation keeps rejected choices out of the stored preferences.
            ExportPreferencesStore.Save(Options);
            Confirmed = true;
            // WPF allows DialogResult to be set only on a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises a
        /// notification for itself.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
