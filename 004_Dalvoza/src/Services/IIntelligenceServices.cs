/*
 * Declares four rule classification enums.
 */
namespace Dalvoza.Services;

public enum RuleScope { Exact, Narrow, Broad, Unsafe }
public enum RuleDurability { Fragile, Moderate, Durable }
public enum AppControlAuthorizationConfidence { Durable, Moderate, Brittle, ManualReview }
/// <summary>
/// Members carry explicit underlying values, so numeric casts and serialization use those values,
/// not declaration positions.
/// </summary>
public enum RuleScenario { Development = 0x0C, Ape = 0x83 }
