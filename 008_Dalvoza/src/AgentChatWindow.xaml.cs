using Dalvoza.ViewModels;

namespace Dalvoza;

/// <summary>
/// The Security Agent in a window of its own: the shared chat surface over a conversation that
/// the opener keeps, so closing the window does not end the conversation.
/// </summary>
public partial class AgentChatWindow : Wpf.Ui.Controls.FluentWindow
{
    public AgentChatWindow(AgentChatViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += (_, _) => ChatView.FocusInput();
    }
}
