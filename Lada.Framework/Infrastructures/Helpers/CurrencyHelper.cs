using System.Globalization;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Money as the messages show it: whole đồng with dot thousands separators, e.g. "1.250.000 đ".
/// </summary>
public static class CurrencyHelper
{
    private static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");

    public static string FormatCurrency(decimal amount)
    {
        return amount.ToString("#,##0", Vietnamese) + " đ";
    }

    public static string FormatCurrency(decimal? amount)
    {
        return FormatCurrency(amount ?? 0m);
    }

    public static string FormatCurrency(double amount)
    {
        return FormatCurrency((decimal)amount);
    }

    public static string FormatCurrency(long amount)
    {
        return FormatCurrency((decimal)amount);
    }
}
