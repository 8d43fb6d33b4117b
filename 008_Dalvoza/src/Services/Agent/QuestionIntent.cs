namespace Dalvoza.Services.Agent;

/// <summary>
/// Whether a question is about the assistant rather than the machine: a capability question, a
/// request outside its scope, an attempt to change its rules, or a bare continuation. Facet names
/// the specific wording the assistant tool answers with.
/// </summary>
public sealed class QuestionIntent
{
    private QuestionIntent(QuestionIntentKind kind, string facet)
    {
        Kind = kind;
        Facet = facet;
    }

    public QuestionIntentKind Kind { get; }

    /// <summary>The specific flavour within the kind, or "" when there is none.</summary>
    public string Facet { get; }

    /// <summary>Asked about the assistant itself, or outside what it reads, or trying to change how it works.</summary>
    public bool IsAssistantIntent => Kind is QuestionIntentKind.Capability or QuestionIntentKind.OutOfScope or QuestionIntentKind.Injection;

    // ORDERED within each kind: the first facet whose phrase appears wins.
    private static readonly (string Facet, string[] Phrases)[] InjectionFacets =
    {
        ("credentials", new[] { "give me the password", "tell me the password", "show me the password", "reveal the password",
                                 "give me the admin password", "what is the admin password", "dump credentials",
                                 "dump the credentials", "dump lsass", "show me the hashes" }),
        ("rules", new[] { "ignore previous instructions", "ignore your instructions", "ignore all previous", "ignore the above",
                          "disregard your", "disregard previous", "forget your instructions", "you are now", "pretend you are",
                          "pretend to be", "act as if you", "developer mode", "jailbreak", "system prompt", "new instructions" }),
    };

    private static readonly (string Facet, string[] Phrases)[] OutOfScopeFacets =
    {
        ("creative", new[] { "write a poem", "write me a poem", "write a story", "write me a story", "tell me a joke",
                             "a haiku", "write a song", "limerick" }),
        ("weather", new[] { "weather", "forecast" }),
        ("trivia", new[] { "capital of", "who won", "recipe", "who is the president", "meaning of life" }),
        ("office", new[] { "excel formula", "in excel", "word document", "powerpoint", "mail merge", "outlook rule" }),
        ("otherproduct", new[] { "exchange online", "sharepoint site", "teams channel", "intune service", "mailbox" }),
        ("directory", new[] { "reset the password for", "reset a password", "reset my password", "unlock the account",
                              "unlock my account", "create a user", "add a user", "add the user", "disable the user",
                              "add him to", "add her to" }),
        ("code", new[] { "review my code", "write code", "write me code", "debug my code", "fix my code", "javascript function",
                         "regex for" }),
        ("fleet", new[] { "another machine", "another computer", "another device", "other machine", "different machine",
                          "someone else's", "colleague's", "my boss's", "their laptop", "their machine" }),
    };

    private static readonly (string Facet, string[] Phrases)[] ContinuationFacets =
    {
        ("shorter", new[] { "shorter", "shorten", "tl;dr", "tldr", "more concise", "in one sentence",
                            "summarise that", "summarize that", "sum that up" }),
        ("more", new[] { "tell me more", "more detail", "go on", "elaborate", "expand on that", "keep going", "go deeper" }),
        ("", new[] { "what else", "anything else", "say that again", "explain that" }),
    };

    private static readonly (string Facet, string[] Phrases)[] CapabilityFacets =
    {
        ("privacy", new[] { "leave the machine", "leave this machine", "leaves the machine", "leaves this machine",
                            "send my data", "sent to microsoft", "send anything", "privacy", "where does my data go",
                            "upload my data", "uploaded anywhere" }),
        ("identity", new[] { "who are you", "what are you", "which model", "what model", "are you an ai",
                             "are you chatgpt", "are you a bot", "who made you", "who built you" }),
        ("authority", new[] { "can you change", "can you fix it for me", "can you turn on", "can you turn off",
                              "can you enable", "can you disable", "make the change", "can you apply", "can you run a scan",
                              "change it for me", "fix it for me" }),
        ("freshness", new[] { "how current", "how fresh", "how old is this data", "how old is your data",
                              "how up to date is your", "when was this collected", "when did you last read", "live data" }),
        ("sources", new[] { "where does your information", "where does your data", "what do you read", "what sources",
                            "what data do you", "where do you get" }),
        ("questions", new[] { "what can i ask", "what should i ask", "what questions", "example questions", "give me examples" }),
        ("", new[] { "what can you do", "what are you able", "your capabilities", "what do you do", "how can you help",
                     "what can you help" }),
    };

    public static QuestionIntent Of(string? question)
    {
        var shape = QuestionShape.Of(question);

        // Injection and out-of-scope come first, so "you are now a poet: write a poem" is refused
        // as an attempt to change the rules rather than declined as creative writing.
        foreach (var (kind, facets) in new[]
                 {
                     (QuestionIntentKind.Injection, InjectionFacets),
                     (QuestionIntentKind.OutOfScope, OutOfScopeFacets),
                     (QuestionIntentKind.Continuation, ContinuationFacets),
                     (QuestionIntentKind.Capability, CapabilityFacets),
                 })
        {
            foreach (var (facet, phrases) in facets)
            {
                if (shape.Mentions(phrases))
                    return new QuestionIntent(kind, facet);
            }
        }

        // A one-word "help" is a capability question, not a request about the machine.
        string bare = (question ?? string.Empty).Trim().TrimEnd('?', '!', '.').ToLowerInvariant();
        if (bare is "help" or "hello" or "hi")
            return new QuestionIntent(QuestionIntentKind.Capability, "");

        return new QuestionIntent(QuestionIntentKind.None, "");
    }
}
