using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvoza;

/// <summary>
/// The desktop program's command line: --help or /? shows <see cref="Usage"/>; a path to a .cip
/// file opens the WDAC policies page on that file's folder.
/// </summary>
public sealed class CommandLineOptions
{
    public const string Usage =
        "Dalvoza [options] [policy.cip]\n\n" +
        "  policy.cip   Open the WDAC Policies page on the folder that holds this .cip file.\n" +
        "  --help, /?   Show this help.";

    public bool ShowHelp { get; private init; }

    public string? CipFilePath { get; private init; }

    /// <summary>
    /// Reads the arguments after the executable name. Matching of --help and /? is exact, as in
    /// MainWindow.OnContentRendered; the first argument ending in .cip (any case) is the policy file.
    /// </summary>
    public static CommandLineOptions Parse(IEnumerable<string> args)
    {
        var list = args.ToList();
        return new CommandLineOptions
        {
            ShowHelp = list.Any(a => a == "--help" || a == "/?"),
            CipFilePath = list.FirstOrDefault(a => string.Equals(Path.GetExtension(a), ".cip", StringComparison.OrdinalIgnoreCase)),
        };
    }
}
