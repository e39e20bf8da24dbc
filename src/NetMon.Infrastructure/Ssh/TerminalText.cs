using System.Text;
using System.Text.RegularExpressions;

namespace NetMon.Infrastructure.Ssh;

/// <summary>
/// Turns what a device printed on a pty into the lines a person would read on the screen.
/// </summary>
internal static partial class TerminalText
{
    /// <summary>CSI (colours, cursor moves), OSC (window titles) and the two-byte escapes.</summary>
    [GeneratedRegex(@"\x1B\[[0-?]*[ -/]*[@-~]|\x1B\][^\x07\x1B]*(?:\x07|\x1B\\)|\x1B[@-Z\\-_]")]
    private static partial Regex Escapes();

    /// <summary>
    /// Lines as displayed: escape sequences are dropped, a carriage return goes back to the start
    /// of the line and a backspace one column left, and later text overwrites earlier text. That
    /// is how a pager prompt that the device erases with backspaces and blanks disappears again.
    /// Trailing blanks are trimmed; the last element is the unfinished line (empty after a final
    /// newline).
    /// </summary>
    public static List<string> Lines(string raw)
    {
        var text = Escapes().Replace(raw, string.Empty);
        var lines = new List<string>();
        var line = new StringBuilder();
        var column = 0;
        foreach (var c in text)
        {
            switch (c)
            {
                case '\n':
                    lines.Add(line.ToString().TrimEnd());
                    line.Clear();
                    column = 0;
                    break;
                case '\r':
                    column = 0;
                    break;
                case '\b':
                    column = Math.Max(0, column - 1);
                    break;
                case '\t':
                    Put(line, ref column, ' ');
                    while (column % 8 != 0) Put(line, ref column, ' ');
                    break;
                default:
                    if (!char.IsControl(c)) Put(line, ref column, c);
                    break;
            }
        }
        lines.Add(line.ToString().TrimEnd());
        return lines;
    }

    /// <summary>The unfinished last line as displayed.</summary>
    public static string LastLine(string raw) => Lines(raw)[^1];

    private static void Put(StringBuilder line, ref int column, char c)
    {
        if (column < line.Length) line[column] = c;
        else
        {
            line.Append(' ', column - line.Length);
            line.Append(c);
        }
        column++;
    }
}
