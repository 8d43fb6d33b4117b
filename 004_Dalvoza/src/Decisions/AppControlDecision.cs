/*
 * Defines the enums a decision record uses for row sync state, save outcome, rule scope, field
 * kind and field ownership.
 */
using System.Xml.Serialization;
using System.Security.Cryptography;
using Dalvoza.Models;

namespace Dalvoza.Decisions;

public enum DecisionRowState
{
    /// <summary>
    /// Synced is the zero value, so an unset DecisionRowState reads as Synced.
    /// </summary>
    Synced,
    Unsaved,
    Saving,
    Saved,
    Conflict,
    Offline,
    Failed,
    Invalid
}

public enum DecisionSaveOutcome
{
    Saved,
    NoChanges,
    Invalid,
    Conflict,
    NotFound,
    Offline,
    Failed
}

public enum DecisionScope
{
    Publisher,
    FilePublisher,
    FileAttribute,
    FilePath,
    Hash,
    Unresolved,
    Application
}

public enum DecisionFieldKind
{
    Text,
    Note,
    Number,
    DateTime,
    Boolean,
    Choice
}

public enum DecisionFieldOwnership
{
    Identity,
    Administrator,
    Telemetry,
    Sync
}
