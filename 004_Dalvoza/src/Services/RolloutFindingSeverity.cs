/*
 * Declares five severities, numbered from Blocker 0 to Informational 4.
 */
using System.Collections.Concurrent;
using Dalvoza.Models;

namespace Dalvoza.Services;

public enum RolloutFindingSeverity { Blocker, High, Medium, Low, Informational }
