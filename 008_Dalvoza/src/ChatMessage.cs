using System.ComponentModel;

namespace Dalvoza
{
    /// <summary>
    /// One bubble of the AI tab's conversation. Content changes while a reply streams in, so it
    /// notifies the bound view.
    /// </summary>
    public sealed class ChatMessage : INotifyPropertyChanged
    {
        private string _content;

        public ChatMessage(string role, string content)
        {
            Role = role;
            _content = content;
        }

        /// <summary>"system", "user" or "assistant".</summary>
        public string Role { get; }

        public string Content
        {
            get => _content;
            set
            {
                if (_content == value) return;
                _content = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
