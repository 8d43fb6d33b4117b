using System.Security.Cryptography;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// A policy file that could not be turned into a usable policy.
/// </summary>
/// <param name="Policy">The policy's display name, if it could be worked
/// out, otherwise the file name.</param>
/// <param name="Reason">Why this policy failed.</param>
/// <param name="Source">The parsed policy, if parsing got that far.</param>
public sealed record WdacPolicyProblem(string Policy, string Reason, WdacPolicyConversionResult? Source = null);
