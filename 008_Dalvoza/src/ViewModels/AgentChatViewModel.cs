using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dalvoza.Models.Agent;
using Dalvoza.Services;
using Dalvoza.Services.Agent;

namespace Dalvoza.ViewModels;

/// <summary>
/// One conversation with the <see cref="SecurityAgent"/>: the message list, the prompt box and the
/// send command that <see cref="Controls.AgentChatView"/> and <see cref="AgentChatWindow"/> bind to.
/// The target machine is read on every question, so a remote target chosen later is asked about.
/// </summary>
public sealed class AgentChatViewModel : INotifyPropertyChanged
{
    private readonly SecurityAgent _agent;
    private readonly Func<string?> _targetMachine;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly RelayCommand _sendCommand;
    private AgentMessage? _answering;
    private string _inputText = string.Empty;
    private bool _isBusy;

    public AgentChatViewModel(
        SecurityAgent agent,
        Func<string?> targetMachine,
        string? welcome = null,
        IReadOnlyList<string>? suggestions = null,
        IReadOnlyList<PromptCategory>? promptCategories = null)
    {
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
        _targetMachine = targetMachine ?? (() => null);
        _sendCommand = new RelayCommand(_ => _ = SendAsync(), _ => !_isBusy && !string.IsNullOrWhiteSpace(_inputText));

        // Tool calls of the turn being answered show under its reply as they finish.
        _agent.ToolCompleted += call => OnUi(() => _answering?.ToolCalls.Add(call));

        if (!string.IsNullOrWhiteSpace(welcome))
        {
            var first = new AgentMessage { Role = AgentRole.Assistant, Content = welcome };
            // The starter prompts ride on the welcome: the given suggestions, else the prompts of
            // every category shown in the starters.
            var starters = suggestions ?? promptCategories?.Where(c => c.ShowInStarters).SelectMany(c => c.Prompts).ToList()
                           ?? (IReadOnlyList<string>)Array.Empty<string>();
            foreach (var s in starters) first.SuggestedFollowUps.Add(s);
            Messages.Add(first);
        }
    }

    public ObservableCollection<AgentMessage> Messages { get; } = new();

    public string InputText
    {
        get => _inputText;
        set
        {
            if (_inputText == value) return;
            _inputText = value ?? string.Empty;
            OnPropertyChanged();
            _sendCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand SendCommand => _sendCommand;

    /// <summary>
    /// Sends the prompt box: the question joins the list, an empty streaming reply follows it and
    /// is filled with the agent's answer, or with the reason there is none.
    /// </summary>
    private async Task SendAsync()
    {
        var question = _inputText.Trim();
        if (question.Length == 0 || _isBusy) return;

        // The history is the conversation before this question.
        var history = Messages.ToList();
        Messages.Add(new AgentMessage { Role = AgentRole.User, Content = question });
        var reply = new AgentMessage { Role = AgentRole.Assistant, IsStreaming = true };
        Messages.Add(reply);
        InputText = string.Empty;
        SetBusy(true);
        _answering = reply;

        try
        {
            var answer = await _agent.AskAsync(question, history, _targetMachine());
            reply.Content = answer.Content;
            reply.FullContent = answer.FullContent;
            foreach (var c in answer.Citations) reply.Citations.Add(c);
            foreach (var f in answer.SuggestedFollowUps) reply.SuggestedFollowUps.Add(f);
        }
        catch (Exception ex)
        {
            reply.Content = "The agent could not answer: " + ex.Message;
        }
        finally
        {
            _answering = null;
            reply.IsStreaming = false;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        _sendCommand.RaiseCanExecuteChanged();
    }

    private void OnUi(Action action)
    {
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
