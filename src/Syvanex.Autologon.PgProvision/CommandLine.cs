/*
 * Turns an argument array into a verb, the first argument, plus a case-insensitive map of "--key
 * value" pairs. Every later token must be an option followed by its value, or parsing throws.
 */
using System;
using System.Collections.Generic;

namespace Syvanex.Autologon.PgProvision;

public record ParsedCommand(string Verb, IReadOnlyDictionary<string, string> Options);

public static class CommandLine
{
    public static ParsedCommand Parse(string[] args)
    {
        // With no arguments at all, the verb is empty and there are no options.
        if (args.Length == 0) return new ParsedCommand("", new Dictionary<string, string>());
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"expected an option starting with '--', got '{args[i]}'");
            var key = args[i][2..];
            // A next token beginning with "--" counts as a missing value, so no value can start
            // with "--". A repeated key keeps its last value: "--Port 1 --port 2" gives 2.
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"option '--{key}' has no value");
            opts[key] = args[++i];
        }
        return new ParsedCommand(args[0], opts);
    }
}
