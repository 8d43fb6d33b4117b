/*
 * Declares a three-level severity, numbered Info 0 to Problem 2.
 */
using System.Xml.Schema;

namespace Dalvoza.Services;

public enum PolicyFindingSeverity { Info, Caution, Problem }
