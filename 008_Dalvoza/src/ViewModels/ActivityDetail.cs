namespace Dalvoza.ViewModels;

/// <summary>A single activity row (kind, summary, detail and count).</summary>
public sealed record ActivityDetail(string Kind, string Summary, string Detail, int Count);
