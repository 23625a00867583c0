/*
 * Loads three plan prices for a region from a JSON file in a given folder and falls back to
 * built-in amounts. It formats each price with a currency symbol and a decimal style chosen by
 * region and language.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Resources;

namespace App2;

internal static class PriceFormatter
{
    /// <summary>
    /// A geoName equal to Strings.eT() maps to Strings.eU(); any other value maps to Strings.et().
    /// </summary>
    public static string GetRegionSuffix(string geoName)
        => geoName == Strings.eT() ? Strings.eU() : Strings.et();

    // Built-in prices stand in for any the price file lacks or that can't be read.
    public static (string, string, string) LoadPrices(string folder, string region, string lang = "en")
    {
        var prices = new Dictionary<string, double>
        {
            [Strings.Dn()] = 4d,
            [Strings.DN()] = 11d,
            [Strings.dx()] = 7d,
        };
        try
        {
            if (JsonNode.Parse(File.ReadAllText(Path.Combine(folder, Strings.eu()))) is JsonObject root)
            {
                // Iterates a copy of the keys so the loop does not enumerate the dictionary it
                // writes into.
                foreach (string key in prices.Keys.ToList())
                {
                    // Each price is read as root[key][region] and is used only when that node is a
                    // JSON number.
                    if (root[key]?[region]?.GetValueKind() == JsonValueKind.Number)
                        prices[key] = root[key]![region]!.GetValue<double>();
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
        // The tuple order is Dn, DN, dx, which callers receive as Item1 to Item3.
        return (FormatPrice(prices[Strings.Dn()], region, lang),
            FormatPrice(prices[Strings.DN()], region, lang),
            FormatPrice(prices[Strings.dx()], region, lang));
    }

    public static string FormatPrice(double price, string region, string lang = "en")
    {
        string symbol = region == Strings.eU() ? Strings.ev() : Strings.eV();
        // Whole amounts use the Strings.dK() format and the rest use Strings.eW(). Invariant
        // culture keeps '.' as the separator, so the replacement below can turn it into a comma.
        string amount = price.ToString(price % 1d == 0d ? Strings.dK() : Strings.eW(), CultureInfo.InvariantCulture);
        // Languages Strings.Br() and Strings.EU() put the symbol first. Every other language gets
        // a comma decimal separator, followed by Strings.ew() and then the symbol.
        return lang == Strings.Br() || lang == Strings.EU()
            ? symbol + amount
            : amount.Replace('.', ',') + Strings.ew() + symbol;
    }
}
