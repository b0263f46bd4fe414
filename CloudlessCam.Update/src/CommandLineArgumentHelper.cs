/*
 * Produces the arguments for a child process in two forms: it adds each string unchanged to a
 * ProcessStartInfo's ArgumentList, and it builds one quoted string for display. In the display
 * form, only arguments that contain whitespace or a double quote get quoted and escaped.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace CloudlessCam.Update;

internal static partial class CommandLineArgumentHelper
{
    public static void AddArguments(ProcessStartInfo startInfo, IEnumerable<string> arguments)
    {
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
    }

    public static string JoinForDisplay(IEnumerable<string> arguments)
    {
        // Each argument is quoted on its own and the results are joined with single spaces, so an
        // empty argument still appears as a visible pair of quotes.
        return string.Join(" ", arguments.Select(QuoteArgument));
    }

    private static string QuoteArgument(string argument)
    {
        if (argument.Length == 0)
        {
            return "\"\"";
        }

        if (!RequiresQuotes(argument))
        {
            return argument;
        }

        // Backslashes are counted rather than copied, because how many to emit depends on what
        // follows them. Before a quote, n backslashes become 2n+1; before any other character they
        // stay as n; at the end they become 2n so the closing quote is not escaped. For example,
        // `C:\a b\` becomes `"C:\a b\\"`.
        var builder = new StringBuilder();
        builder.Append('"');

        var backslashCount = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                backslashCount++;
                continue;
            }

            if (character == '"')
            {
                builder.Append('\\', backslashCount * 2 + 1);
                builder.Append('"');
                backslashCount = 0;
                continue;
            }

            builder.Append('\\', backslashCount);
            builder.Append(character);
            backslashCount = 0;
        }

        builder.Append('\\', backslashCount * 2);
        builder.Append('"');

        return builder.ToString();
    }

    private static bool RequiresQuotes(string argument)
    {
        // Backslashes alone do not force quoting, so a path such as `C:\dir` is returned
        // unchanged.
        return argument.Any(character => char.IsWhiteSpace(character) || character == '"');
    }
}
