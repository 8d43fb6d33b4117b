using System.Windows;
using Dalvoza.Models.Agent;

namespace Dalvoza;

/// <summary>
/// One agent reply read at full length: the question it answers, the answer before it was
/// condensed, and the tools and sources behind it.
/// </summary>
public partial class AgentResponseWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly AgentMessage _message;
    private readonly string _question;

    public AgentResponseWindow(AgentMessage message, string question)
    {
        _message = message ?? throw new ArgumentNullException(nameof(message));
        _question = question ?? string.Empty;
        InitializeComponent();
        DataContext = _message;
        QuestionText.Text = _question;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = string.IsNullOrEmpty(_question)
            ? _message.FullContent
            : _question + Environment.NewLine + Environment.NewLine + _message.FullContent;
        // Clipboard access can throw while another process holds it; the copy is then skipped.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
