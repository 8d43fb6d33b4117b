/*
 * Turns plain string properties into a titled workflow panel for the XAML layout to bind to.
 * Setting StepsText parses a '|'-separated string into the Steps collection, numbered from 1.
 * Setting StatusNote shows or hides the note through StatusNoteVisibility. Steps is rebuilt from
 * scratch on every StepsText change, so items added to it directly are lost the next time
 * StepsText is set.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Dalvoza.Views.AppControl
{
    /// <summary>
    /// Reusable workflow scaffold. Hosts a title, glyph, purpose statement,
    /// numbered step walkthrough, and a status note.
    /// </summary>
    public partial class WorkflowScaffold : UserControl
    {
        public WorkflowScaffold()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(WorkflowScaffold),
                new PropertyMetadata(""));

        /// <summary>
        /// When no glyph is set, the Apps24 symbol is shown.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(SymbolRegular), typeof(WorkflowScaffold),
                new PropertyMetadata(SymbolRegular.Apps24));

        public static readonly DependencyProperty PurposeProperty =
            DependencyProperty.Register(nameof(Purpose), typeof(string), typeof(WorkflowScaffold),
                new PropertyMetadata(""));

        /// <summary>
        /// The change callback keeps Steps in step with this string.
        /// </summary>
        public static readonly DependencyProperty StepsTextProperty =
            DependencyProperty.Register(nameof(StepsText), typeof(string), typeof(WorkflowScaffold),
                new PropertyMetadata("", OnStepsTextChanged));

        public static readonly DependencyProperty StatusNoteProperty =
            DependencyProperty.Register(nameof(StatusNote), typeof(string), typeof(WorkflowScaffold),
                new PropertyMetadata("", OnStatusNoteChanged));

        /// <summary>
        /// Collapsed matches the empty StatusNote default. WPF does not run the change callback for
        /// a default value, so these two defaults must agree.
        /// </summary>
        public static readonly DependencyProperty StatusNoteVisibilityProperty =
            DependencyProperty.Register(nameof(StatusNoteVisibility), typeof(Visibility),
                typeof(WorkflowScaffold), new PropertyMetadata(Visibility.Collapsed));

        /// <summary>Bindable collection rendered as the numbered walkthrough.</summary>
        public System.Collections.ObjectModel.ObservableCollection<WorkflowStep> Steps { get; } = new();

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public SymbolRegular Glyph { get => (SymbolRegular)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
        public string Purpose { get => (string)GetValue(PurposeProperty); set => SetValue(PurposeProperty, value); }
        public string StepsText { get => (string)GetValue(StepsTextProperty); set => SetValue(StepsTextProperty, value); }
        public string StatusNote { get => (string)GetValue(StatusNoteProperty); set => SetValue(StatusNoteProperty, value); }
        public Visibility StatusNoteVisibility { get => (Visibility)GetValue(StatusNoteVisibilityProperty); set => SetValue(StatusNoteVisibilityProperty, value); }

        private static void OnStepsTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not WorkflowScaffold scaffold)
                return;
            // Clearing comes before the blank check, so setting StepsText to null, empty or
            // whitespace leaves no steps.
            scaffold.Steps.Clear();
            var raw = e.NewValue as string;
            if (string.IsNullOrWhiteSpace(raw))
                return;
            // RemoveEmptyEntries drops only zero-length pieces. For "Open | |Save" the pieces are
            // "Open ", " " and "Save", and the whitespace-only piece is skipped after trimming
            // below.
            var lines = raw.Split('|', System.StringSplitOptions.RemoveEmptyEntries);
            int n = 1;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;
                // n advances only for kept steps, so numbering has no gaps: "Open" is 1 and "Save"
                // is 2.
                scaffold.Steps.Add(new WorkflowStep { Number = n++, Text = trimmed });
            }
        }

        private static void OnStatusNoteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not WorkflowScaffold scaffold)
                return;
            // Whitespace-only notes count as empty and stay hidden.
            scaffold.StatusNoteVisibility = string.IsNullOrWhiteSpace(e.NewValue as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }
}
