/*
 * Builds CSV report files. Text quotes and escapes one cell, and Number formats an integer using
 * the invariant culture. Build joins already formatted cells with commas and CRLF line endings and
 * prefixes a UTF-8 byte-order mark.
 */
using System.Globalization;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class AgencyReportCsv
{
    private static readonly char[] FormulaStarts = ['=', '+', '-', '@', '\t', '\r'];

    public static string Text(string? value)
    {
        var text = value ?? string.Empty;
        // A cell starting with one of these characters gets a leading apostrophe, so spreadsheet
        // programs show it as text instead of evaluating it. For example, "=SUM(A1)" is written as
        // "'=SUM(A1)".
        if (text.Length > 0 && FormulaStarts.Contains(text[0]))
        {
            text = "'" + text;
        }

        // Every cell is quoted with inner quotes doubled, so commas and line breaks stay inside
        // one cell. For example, a"b becomes "a""b".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    public static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    public static byte[] Build(IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var fields in rows)
        {
            // Build does no escaping, so cells must already come from Text or Number.
            sb.Append(string.Join(",", fields)).Append("\r\n");
        }

        // The byte-order mark lets spreadsheet programs recognize the bytes as UTF-8 and show
        // non-ASCII text correctly.
        var preamble = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var bundle = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bundle, 0);
        body.CopyTo(bundle, preamble.Length);
        return bundle;
    }
}
