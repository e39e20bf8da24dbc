using System;
using System.Text;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>One report type the UI may offer, with a human label.</summary>
public sealed record ReportTypeDto(int Value, string Name, string DisplayName)
{
    /// <summary>Projects a <see cref="ReportType"/> enum member for the UI dropdown.</summary>
    public static ReportTypeDto From(ReportType type)
    {
        var raw = type.ToString();
        return new ReportTypeDto((int)type, raw, Humanise(raw));
    }

    // CamelCase -> spaced words ("ScheduledStatus" -> "Scheduled status") so the dropdown reads well.
    private static string Humanise(string name)
    {
        // The extra 8 is only starting capacity. The builder grows if the name needs more spaces.
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // Skipping index 0 keeps the leading capital and avoids a leading space. Every later
            // capital starts a new lowercased word.
            if (i > 0 && char.IsUpper(name[i]))
            {
                sb.Append(' ');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            else
            {
                sb.Append(name[i]);
            }
        }

        return sb.ToString();
    }
}
