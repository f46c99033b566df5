using System.Globalization;

namespace PmdConverter.Purchasing;

public static class RemotePricing
{
    /// <summary>
    /// A missing remote price gives the fallback. A bare number ("109.9") gets the fallback's
    /// currency sign and two decimals, so it reads like the other prices.
    /// </summary>
    public static string NormalizePlusBundleDisplayPrice(string? remoteDisplay, string fallback)
    {
        if (string.IsNullOrWhiteSpace(remoteDisplay))
            return fallback;
        var text = remoteDisplay.Trim();
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
            return text;
        var sign = new string(fallback.TakeWhile(c => !char.IsDigit(c)).ToArray());
        return sign + amount.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
