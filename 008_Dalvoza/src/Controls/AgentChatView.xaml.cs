/*
 * Hosts a chat view that follows whichever AgentChatViewModel is its DataContext and scrolls to
 * the end whenever that view model's Messages collection changes. Three dependency properties let
 * a hosting page toggle the header, set its padding and enable the pop-out button. The click
 * handlers read their message or citation from the sender's Tag. Pop-out reuses an open window,
 * expand pairs a reply with its preceding user question, and copy writes text to the clipboard
 * with brief checkmark feedback. Enter in the input box runs the view model's SendCommand.
 */
using System.Collections.Specialized;
using Dalvoza.Models.Agent;
using Dalvoza.ViewModels;
using Wpf.Ui.Controls;

namespace Dalvoza.Controls;

/// <summary>
/// Shared chat surface: header (pop-out), scrolling message list, and the
/// input panel. Usable by any page that supplies an
/// <see cref="AgentChatViewModel"/> as its DataContext.
/// </summary>
public partial class AgentChatView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to true, so the header shows unless a host turns it off.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ShowHeaderProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(AgentChatView),
            new System.Windows.PropertyMetadata(true));

    /// <summary>
    /// Default padding is 24 left, 8 top, 24 right and 16 bottom.
    /// </summary>
    public static readonly System.Windows.DependencyProperty HeaderPaddingProperty =
        System.Windows.DependencyProperty.Register(nameof(HeaderPadding), typeof(System.Windows.Thickness),
            typeof(AgentChatView),
            new System.Windows.PropertyMetadata(new System.Windows.Thickness(24, 8, 24, 16)));

    /// <summary>
    /// Defaults to false, so hosts must opt in to the pop-out button.
    /// </summary>
    public static readonly System.Windows.DependencyProperty CanPopOutProperty =
        System.Windows.DependencyProperty.Register(nameof(CanPopOut), typeof(bool), typeof(AgentChatView),
            new System.Windows.PropertyMetadata(false));

    /// <summary>
    /// Holds the current pop-out window, or null when none is open; that window's Closed handler
    /// clears it.
    /// </summary>
    private AgentChatWindow? _popOut;

    public AgentChatView()
    {
        InitializeComponent();
        // Moves the CollectionChanged subscription from the old view model to the new one, so a
        // replaced view model no longer triggers scrolling here.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is AgentChatViewModel oldVm)
                oldVm.Messages.CollectionChanged -= OnMessagesChanged;
            if (e.NewValue is AgentChatViewModel vm)
                vm.Messages.CollectionChanged += OnMessagesChanged;
        };
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The scroll is queued on the dispatcher rather than run inside the collection change, so
        // it happens after the current change has been processed.
        _ = Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()));
    }

    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public System.Windows.Thickness HeaderPadding
    {
        get => (System.Windows.Thickness)GetValue(HeaderPaddingProperty);
        set => SetValue(HeaderPaddingProperty, value);
    }

    /// <summary>
    /// Shows the pop-out button.
    /// </summary>
    public bool CanPopOut
    {
        get => (bool)GetValue(CanPopOutProperty);
        set => SetValue(CanPopOutProperty, value);
    }

    private void PopOut_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not AgentChatViewModel vm) return;

        // A loaded pop-out is restored from minimized and brought forward instead of opening a
        // second window.
        if (_popOut is { IsLoaded: true })
        {
            if (_popOut.WindowState == System.Windows.WindowState.Minimized)
                _popOut.WindowState = System.Windows.WindowState.Normal;
            _popOut.Activate();
            return;
        }

        _popOut = new AgentChatWindow(vm) { Owner = System.Windows.Window.GetWindow(this) };
        // Clearing the field when the window closes lets the next click open a fresh window.
        _popOut.Closed += (_, _) => _popOut = null;
        _popOut.Show();
    }

    private void Citation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not AgentCitation citation)
            return;
        if (!citation.IsExternal) return;

        // Only an external citation whose Url parses as an absolute http or https URI is opened;
        // anything else returns without action.
        if (!System.Uri.TryCreate(citation.Url, System.UriKind.Absolute, out var uri) ||
            (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
            return;

        try
        {
            // UseShellExecute hands the URI to the system's default handler for that scheme.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch { /* no handler registered — degrade silently */ }
    }

    /// <summary>Moves keyboard focus to the prompt box (page calls on load).</summary>
    public void FocusInput() => InputBox.Focus();

    /// <summary>
    /// Enter sends, Shift+Enter does not. Sends only when the command can execute.
    /// </summary>
    private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter ||
            (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
            return;
        if (DataContext is not AgentChatViewModel vm) return;

        // The key is marked handled even when the command cannot run, so a plain Enter never
        // reaches the input box while a view model is attached.
        e.Handled = true;
        if (vm.SendCommand.CanExecute(null))
            vm.SendCommand.Execute(null);
    }

    private void Expand_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not AgentMessage message)
            return;
        if (DataContext is not AgentChatViewModel vm) return;

        // A reply is expanded together with the question it answers.
        var index = vm.Messages.IndexOf(message);
        var question = string.Empty;
        // Walks backward to the nearest earlier user message. For example, with [user Q1, reply,
        // user Q2, reply R2], expanding R2 at index 3 stops at index 2 and pairs it with Q2. With
        // no earlier user message, or when IndexOf returns -1, the question stays empty.
        for (var i = index - 1; i >= 0; i--)
        {
            if (vm.Messages[i].IsUser)
            {
                question = vm.Messages[i].Content;
                break;
            }
        }

        var window = new AgentResponseWindow(message, question)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        window.Show();
    }

    private void CopyQuestion_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: AgentMessage message })
            return;
        // Null or empty content copies nothing and shows no feedback.
        if (string.IsNullOrEmpty(message.Content)) return;

        // If setting the clipboard fails, the handler returns before the icon changes.
        try { System.Windows.Clipboard.SetText(message.Content); }
        catch { return; }

        // Transient affordance feedback: check icon for ~1.2 s, then restore.
        var button = (System.Windows.Controls.Button)sender;
        if (button.Content is not SymbolIcon icon) return;
        var original = icon.Symbol;
        icon.Symbol = SymbolRegular.Checkmark24;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(1200)
        };
        // Each copy creates its own timer, which stops on its first tick and puts back the symbol
        // saved before the checkmark.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            icon.Symbol = original;
        };
        timer.Start();
    }
}
