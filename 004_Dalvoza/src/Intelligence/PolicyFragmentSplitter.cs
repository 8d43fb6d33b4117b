using System.Xml;
using System.Xml.Linq;

namespace Dalvoza.Intelligence;

/// <summary>
/// Splits a generated rule fragment into its <c>&lt;Signer&gt;</c> children and
/// everything else, so a single policy document can be assembled around it.
///
/// <para>The decision is made on the <em>element name</em>, never on string
/// content, so a rule whose name happens to begin with a word such as
/// <c>Signature</c> is not mistaken for something it is not.</para>
///
/// <para>Compare by name, to the namespace-stripped local name: the fragment's
/// <c>&lt;Signer&gt;</c> children may inherit a default namespace, so a full name
/// of <c>{URI}Signer</c> would not equal a bare <c>Signer</c>.</para>
/// </summary>
public static class PolicyFragmentSplitter
{
    // Throws InvalidOperationException if the fragment is not well-formed.
    public static (List<XElement> Signatures, List<XElement> Signers) Split(string fragmentXml)
    {
        var signatures = new List<XElement>();
        var signers = new List<XElement>();
        // Null, empty or whitespace input yields two empty lists rather than an error.
        if (string.IsNullOrWhiteSpace(fragmentXml)) return (signatures, signers);

        XElement rootElement;
        try
        {
            // Wrapping in a synthetic root lets a fragment with several top-level elements parse
            // as one document. Any text outside elements is ignored by Elements().
            rootElement = XElement.Parse("<Fragment>" + fragmentXml + "</Fragment>");
        }
        catch (XmlException ex)
        {
            // The XmlException is kept as the inner exception so the parse position survives for
            // diagnosis.
            throw new InvalidOperationException(
                "The generated rule fragment is not well-formed XML and cannot be assembled into a policy.", ex);
        }

        foreach (var element in rootElement.Elements())
        {
            // Every non-Signer top-level element, whatever its name, goes to the signatures list.
            if (element.Name.LocalName == "Signer") signers.Add(element);
            else signatures.Add(element);
        }
        return (signatures, signers);
    }

    /// <summary>
    /// Elements without an ID, or with an empty ID, are dropped, so the result can be shorter than
    /// the input.
    /// </summary>
    public static List<string> IdsOf(IEnumerable<XElement> elements, string localName) =>
        elements.Where(e => e.Name.LocalName == localName)
                .Select(e => (string?)e.Attribute("ID") ?? "")
                .Where(id => id.Length > 0)
                .ToList();

    public static List<string> IdsOf(IEnumerable<XElement> elements) =>
        elements.Select(e => (string?)e.Attribute("ID") ?? "")
                .Where(id => id.Length > 0)
                .ToList();
}
