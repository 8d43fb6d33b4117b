namespace Dalvoza
{
    /// <summary>
    /// A built-in analysis prompt offered on the AI tab: its title, which prompt it runs, and a
    /// one-line description of what it covers.
    /// </summary>
    public sealed record PromptOption(string Title, PromptKind Kind, string Description);
}
