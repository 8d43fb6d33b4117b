namespace Dalvoza.Services.Agent;

// The answer text is cased the same way the security watch cases its headlines.
public sealed partial class LocalReasoner
{
    private static string Capitalise(string s) => SecurityWatch.Capitalise(s);

    private static string Decapitalise(string s) => SecurityWatch.Decapitalise(s);
}
