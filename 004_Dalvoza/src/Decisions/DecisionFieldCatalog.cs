using System;
using System.Collections.Generic;

namespace Dalvoza.Decisions;

/// <summary>
/// One column in the Decisions list, by its internal (static) name.
///
/// Names are internal because SharePoint column display names can be renamed by an
/// administrator but the static name cannot.
/// </summary>
public sealed class DecisionFieldDefinition
{
    /// <summary>
    /// The Get and Set delegates must read and write the same column as Name, because the catalog
    /// relies on them when it maps records to and from fields.
    /// </summary>
    internal DecisionFieldDefinition(
        string name, DecisionFieldOwnership ownership, DecisionFieldKind kind,
        Func<DecisionRecord, object?> get, Action<DecisionRecord, object?> set,
        bool indexed = false, int maxLength = 255, IReadOnlyList<string>? choices = null,
        int introducedInSchemaVersion = 1)
    {
        Name = name;
        Ownership = ownership;
        Kind = kind;
        Get = get;
        Set = set;
        Indexed = indexed;
        MaxLength = maxLength;
        // A null choice list becomes empty, so callers can enumerate Choices without a null check.
        Choices = choices ?? Array.Empty<string>();
        IntroducedInSchemaVersion = introducedInSchemaVersion;
    }

    /// <summary>Internal (static) column name.</summary>
    public string Name { get; }
    public DecisionFieldOwnership Ownership { get; }
    public DecisionFieldKind Kind { get; }
    public bool Indexed { get; }
    /// <summary>Plain text limit; ignored for other kinds.</summary>
    public int MaxLength { get; }
    public IReadOnlyList<string> Choices { get; }
    /// <summary>Schema version that introduced this column.</summary>
    public int IntroducedInSchemaVersion { get; }

    internal Func<DecisionRecord, object?> Get { get; }
    internal Action<DecisionRecord, object?> Set { get; }
}

public static class DecisionReviewStatus
{
    /// <summary>
    /// These strings are persisted as choice values, and Validate compares them ordinally, so
    /// changing a constant's text would make existing rows fail validation.
    /// </summary>
    public const string NotReviewed = "NotReviewed";
    public const string InReview = "InReview";
    public const string Reviewed = "Reviewed";
    public const string ReviewDue = "ReviewDue";
    public static IReadOnlyList<string> All { get; } = new[] { NotReviewed, InReview, Reviewed, ReviewDue };
}

public static class DecisionSourceValues
{
    /// <summary>
    /// Direct is the value BuildCreateFields gives every new record.
    /// </summary>
    public const string Direct = "Direct";
    public const string Inherited = "Inherited";
    public const string Override = "Override";
    public static IReadOnlyList<string> All { get; } = new[] { Direct, Inherited, Override };
}

public static class DecisionRecordState
{
    public const string Active = "Active";
    public const string NeedsIdentityReview = "NeedsIdentityReview";
    public static IReadOnlyList<string> All { get; } = new[] { Active, NeedsIdentityReview };
}
