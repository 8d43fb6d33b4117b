namespace Dalvoza.Services;

/// <summary>One Overview status card: what it shows, the evidence behind it and its tone.</summary>
public sealed record OverviewCard(string Title, string Value, string Detail, string Source, OverviewTone Tone);
