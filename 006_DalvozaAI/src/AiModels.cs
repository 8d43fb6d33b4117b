namespace Dalvoza.AI;

/// <summary>One turn of a conversation. Kept as a list so the window can cap it by count and size.</summary>
public sealed record AiTurn(string Role, string Text);

/// <summary>
/// The conversation kept on the client and sent to the server each time. The window is capped
/// both by turn count and by character count, so a long conversation cannot inflate the
/// prompt or the stored conversation without limit.
/// </summary>
public sealed class ConversationWindow
{
    private readonly List<AiTurn> _turns = new();

    /// <summary>Turn and character caps.</summary>
    public ConversationWindow(int maxTurns = 8, int maxCharacters = 6000)
    {
        // Out-of-range caps are clamped rather than rejected, so 0 turns becomes 1 and 100
        // characters becomes 200.
        MaxTurns = Math.Clamp(maxTurns, 1, 50);
        MaxCharacters = Math.Clamp(maxCharacters, 200, 50000);
    }

    /// <summary>Most turns kept.</summary>
    public int MaxTurns { get; }
    /// <summary>Most characters kept across the whole window.</summary>
    public int MaxCharacters { get; }
    /// <summary>Kept turns, oldest first.</summary>
    public IReadOnlyList<AiTurn> Turns => _turns;

    /// <summary>Append a turn, removing the oldest turns until the window fits.</summary>
    public void Add(string role, string text)
    {
        // Redaction runs before the text is stored, so the window never holds unredacted text.
        var cleaned = Redactor.Redact(text);
        // Truncating one turn to the cap means the newest turn alone always fits.
        if (cleaned.Length > MaxCharacters) cleaned = cleaned[..MaxCharacters];
        _turns.Add(new AiTurn(role, cleaned));
        while (_turns.Count > MaxTurns || _turns.Sum(t => t.Text.Length) > MaxCharacters)
        {
            // The newest turn is never removed, so the window is never empty after Add.
            if (_turns.Count <= 1) break;
            _turns.RemoveAt(0);
        }
    }
}
