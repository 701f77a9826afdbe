// Stand-in for shell32's CommandLineToArgvW, used only off Windows: splits a service command line
// by the Windows rules. The first argument is the program name: quotes delimit it and backslashes
// are plain. In the other arguments spaces and tabs separate unless quoted; 2n backslashes before a
// quote give n backslashes and the quote toggles quoting, 2n+1 give n backslashes and a literal
// quote; a quote right after a closing quote is literal; other backslashes are plain.
using System.Text;

namespace TorlaRo;

internal static class StandInCommandLine
{
    public static string[] Split(string commandLine)
    {
        List<string> arguments = [];
        StringBuilder current = new();
        bool quoted = commandLine.StartsWith('"');
        int index = quoted ? 1 : 0;
        for (; index < commandLine.Length; index++)
        {
            char next = commandLine[index];
            if (quoted ? next == '"' : next is ' ' or '\t')
            {
                index++;
                break;
            }
            current.Append(next);
        }
        arguments.Add(current.ToString());
        while (true)
        {
            while (index < commandLine.Length && commandLine[index] is ' ' or '\t')
            {
                index++;
            }
            if (index >= commandLine.Length)
            {
                return [.. arguments];
            }
            current.Clear();
            quoted = false;
            int backslashes = 0;
            for (; index < commandLine.Length && (quoted || commandLine[index] is not (' ' or '\t')); index++)
            {
                char next = commandLine[index];
                if (next == '\\')
                {
                    backslashes++;
                    continue;
                }
                current.Append('\\', next == '"' ? backslashes / 2 : backslashes);
                if (next != '"')
                {
                    current.Append(next);
                }
                else if (backslashes % 2 == 1)
                {
                    current.Append('"');
                }
                else if (quoted && index + 1 < commandLine.Length && commandLine[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    quoted = !quoted;
                }
                backslashes = 0;
            }
            current.Append('\\', backslashes);
            arguments.Add(current.ToString());
        }
    }
}
