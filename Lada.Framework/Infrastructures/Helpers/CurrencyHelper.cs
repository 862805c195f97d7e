using System.Globalization;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>Amounts in Vietnamese đồng for messages and labels: "1.250.000 đ".</summary>
public static class CurrencyHelper
{
    private static readonly NumberFormatInfo VndFormat = new()
    {
        NumberGroupSeparator = ".",
        NumberDecimalSeparator = ",",
        NegativeSign = "-",
    };

    /// <summary>Rounded to whole đồng, grouped by thousands with '.', followed by " đ".</summary>
    public static string FormatCurrency(this decimal amount)
        => Math.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("#,##0", VndFormat) + " đ";

    /// <summary>A null amount is shown as 0 đ.</summary>
    public static string FormatCurrency(this decimal? amount) => FormatCurrency(amount ?? 0m);

    public static string FormatCurrency(double amount) => FormatCurrency((decimal)amount);

    public static string FormatCurrency(double? amount) => FormatCurrency((decimal)(amount ?? 0d));

    public static string FormatCurrency(long amount) => FormatCurrency((decimal)amount);

    public static string FormatCurrency(long? amount) => FormatCurrency((decimal)(amount ?? 0L));

    public static string FormatCurrency(int amount) => FormatCurrency((decimal)amount);

    public static string FormatCurrency(int? amount) => FormatCurrency((decimal)(amount ?? 0));
}
