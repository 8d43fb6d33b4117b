/*
 * Declares an empty internal Document class with no members of its own.
 */
namespace QuestPDF.Infrastructure
{
    internal class Document
    {
    }
}
