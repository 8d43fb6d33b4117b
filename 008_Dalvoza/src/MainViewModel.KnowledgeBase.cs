using System.Collections.ObjectModel;
using System.Windows.Input;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>The Knowledge Base page's search over MdeKnowledgeBase.</summary>
public partial class MainViewModel
{
    private MdeKnowledgeBase? _knowledgeBase;
    private string _kbSearchText = "";

    public string KbSearchText { get => _kbSearchText; set => SetField(ref _kbSearchText, value ?? ""); }

    public ObservableCollection<KnowledgeBaseArticle> KbSearchResults { get; } = new();

    public ICommand KbSearchCommand { get; }

    public MdeKnowledgeBase KnowledgeBase => _knowledgeBase ??= new MdeKnowledgeBase();

    private void RunKbSearch()
    {
        var results = string.IsNullOrWhiteSpace(KbSearchText)
            ? Array.Empty<KnowledgeBaseArticle>()
            : KnowledgeBase.Search(KbSearchText.Trim());
        Replace(KbSearchResults, results);
        StatusText = $"{results.Count} knowledge base article(s) match \"{KbSearchText.Trim()}\".";
    }
}
