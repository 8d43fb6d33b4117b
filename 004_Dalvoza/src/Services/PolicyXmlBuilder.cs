/*
 * Declares a local rule's action and the level it applies at.
 */
using Dalvoza.Models;

namespace Dalvoza.Services;

public enum LocalRuleAction { Allow, Deny }
public enum LocalRuleLevel { Publisher, FilePublisher, Hash, FileVersion, FileName, FilePath }
