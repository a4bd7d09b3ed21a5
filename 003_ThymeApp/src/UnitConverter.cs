using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ThymeApp;

// Deterministic unit conversion: "<value> <from> to|in|into|as <to>" where
// both units are known and compatible. Extends the calculator grammar: the
// value side goes through the calculator, so `2*3 cm to ft` works, and
// every conversion is verifiable (value X unit produces value Y unit). Linear
// units convert through an exact factor; temperature through Kelvin.
internal static class UnitConverter
{
    private enum Category { Length, Mass, Volume, Area, Speed, Time, Data, Temperature }

    private class Unit
    {
        public Category Category;
        public double Factor;
        public string Symbol = null!;
    }

    /// <summary>
    /// The value group is lazy, so the unit takes the last word before "to"; in "2*3 cm to ft" val
    /// is "2*3" and from is "cm".
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(?<val>.+?)\s*(?<from>[a-zA-Z°µ$€£¥][a-zA-Z0-9°²³/]*)\s+(?:to|in|into|as)\s+" +
        @"(?<to>[a-zA-Z°µ$€£¥][a-zA-Z0-9°²³/]*)\s*$", RegexOptions.CultureInvariant);

    // Factors relative to each category's base unit (metre, kilogram, litre,
    // square metre, metre per second, second, byte). Data has both decimal
    // (KB/MB/...) and binary (IEC: KiB/MiB/...) prefixes.
    private static readonly Dictionary<string, Unit> Units = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Later entries overwrite earlier ones under the case-insensitive key, so an alias must not
    /// clash with another unit's symbol.
    /// </summary>
    private static void Add(Category category, double factor, string symbol, params string[] aliases)
    {
        var u = new Unit { Category = category, Factor = factor, Symbol = symbol };
        Units[symbol] = u;
        foreach (string a in aliases) Units[a] = u;
    }

    static UnitConverter()
    {
        Add(Category.Length, 1e-9, "nm");
        Add(Category.Length, 1e-6, "µm", "um");
        Add(Category.Length, 0.001, "mm");
        Add(Category.Length, 0.01, "cm");
        Add(Category.Length, 1, "m", "meter", "meters", "metre", "metres");
        Add(Category.Length, 1000, "km", "kilometer", "kilometers", "kilometre", "kilometres");
        Add(Category.Length, 0.0254, "in", "inch", "inches");
        Add(Category.Length, 0.3048, "ft", "foot", "feet");
        Add(Category.Length, 0.9144, "yd", "yard", "yards");
        Add(Category.Length, 1609.344, "mi", "mile", "miles");
        Add(Category.Length, 1852, "nmi");

        Add(Category.Mass, 1e-6, "mg");
        Add(Category.Mass, 0.001, "g", "gram", "grams");
        Add(Category.Mass, 1, "kg", "kilogram", "kilograms", "kilo", "kilos");
        Add(Category.Mass, 1000, "t", "tonne", "tonnes");
        Add(Category.Mass, 0.028349523125, "oz", "ounce", "ounces");
        Add(Category.Mass, 0.45359237, "lb", "lbs", "pound", "pounds");
        Add(Category.Mass, 6.35029318, "st", "stone", "stones");

        Add(Category.Volume, 0.001, "mL");
        // Case-insensitive lookup makes "ml" and "ML" resolve here too.
        Add(Category.Volume, 0.01, "cL");
        Add(Category.Volume, 0.1, "dL");
        Add(Category.Volume, 1, "L", "liter", "liters", "litre", "litres");
        Add(Category.Volume, 0.001, "cm3", "cm³", "cc");
        Add(Category.Volume, 1000, "m3", "m³");
        Add(Category.Volume, 3.785411784, "gal", "gallon", "gallons"); // US
        Add(Category.Volume, 0.946352946, "qt", "quart", "quarts");
        Add(Category.Volume, 0.473176473, "pt", "pint", "pints");
        Add(Category.Volume, 0.2365882365, "cup", "cups");
        Add(Category.Volume, 0.0295735295625, "floz");
        Add(Category.Volume, 0.01478676478125, "tbsp");
        Add(Category.Volume, 0.00492892159375, "tsp");

        Add(Category.Area, 1e-6, "mm2", "mm²");
        Add(Category.Area, 1e-4, "cm2", "cm²");
        Add(Category.Area, 1, "m2", "m²", "sqm");
        Add(Category.Area, 10000, "ha", "hectare", "hectares");
        Add(Category.Area, 1e6, "km2", "km²");
        Add(Category.Area, 0.00064516, "in2", "in²");
        Add(Category.Area, 0.09290304, "ft2", "ft²", "sqft");
        Add(Category.Area, 0.83612736, "yd2", "yd²");
        Add(Category.Area, 4046.8564224, "ac", "acre", "acres");
        Add(Category.Area, 2589988.110336, "mi2", "mi²");

        Add(Category.Speed, 1, "m/s");
        Add(Category.Speed, 1 / 3.6, "km/h", "kmh", "kph");
        Add(Category.Speed, 0.44704, "mph");
        Add(Category.Speed, 0.3048, "ft/s");
        Add(Category.Speed, 0.51444444444444448, "kn", "knot", "knots"); // 1852/3600

        Add(Category.Time, 0.001, "ms");
        Add(Category.Time, 1, "s", "sec", "secs", "second", "seconds");
        Add(Category.Time, 60, "min", "mins", "minute", "minutes");
        Add(Category.Time, 3600, "h", "hr", "hrs", "hour", "hours");
        Add(Category.Time, 86400, "d", "day", "days");
        Add(Category.Time, 604800, "wk", "week", "weeks");
        Add(Category.Time, 2629800, "mo", "month", "months"); // Gregorian 30.4375 days
        Add(Category.Time, 31557600, "yr", "year", "years");

        Add(Category.Data, 0.125, "bit", "bits");
        Add(Category.Data, 1, "B", "byte", "bytes");
        // Lookup ignores case, so "kb" is the decimal 1000, not 1024.
        Add(Category.Data, 1000, "KB");
        Add(Category.Data, 1e6, "MB");
        Add(Category.Data, 1e9, "GB");
        Add(Category.Data, 1e12, "TB");
        Add(Category.Data, 1e15, "PB");
        Add(Category.Data, 1024, "KiB");
        Add(Category.Data, 1048576, "MiB");
        Add(Category.Data, 1073741824, "GiB");
        Add(Category.Data, 1099511627776, "TiB");

        // Temperature factors are unused; conversion goes through ToKelvin and FromKelvin by
        // Symbol, which is why the aliases map to the same Unit.
        Add(Category.Temperature, 0, "°C", "c", "celsius");
        Add(Category.Temperature, 0, "°F", "f", "fahrenheit");
        Add(Category.Temperature, 0, "K", "kelvin");
    }

    // Fiat currencies, resolved through CurrencyRates' daily ECB rates. Only
    // the symbols whose code ToUpperInvariant gets wrong live here: "$" is
    // ambiguous between dozens of dollars and resolves to the US one; other
    // dollars are written by their code (AUD, CAD and the like).
    private static readonly Dictionary<string, string> CurrencySymbols = new()
    {
        ["$"] = "USD", ["€"] = "EUR", ["£"] = "GBP", ["¥"] = "JPY",
    };

    /// <param name="currencyPerEur">Daily ECB rates (units per EUR) for the currency side of "X currency1 to
    /// currency2", null or missing a code when offline, and then only non-currency conversions resolve.</param>
    public static bool TryConvert(string input, ExpressionEvaluator eval,
        IReadOnlyDictionary<string, double>? currencyPerEur, out double value, out string? targetUnit)
    {
        value = 0;
        targetUnit = null;
        if (string.IsNullOrWhiteSpace(input)) return false;
        Match m = Pattern.Match(input);
        if (!m.Success) return false;
        string fromSymbol = m.Groups["from"].Value;
        string toSymbol = m.Groups["to"].Value;
        double result;
        // Physical units are tried before currencies, so a code that is also a unit alias ("t",
        // "in") never resolves as a currency.
        if (Units.TryGetValue(fromSymbol, out Unit? from) &&
            Units.TryGetValue(toSymbol, out Unit? to))
        {
            // Linear categories share base units; temperature goes through K.
            if (from.Category != to.Category || !eval.Evaluate(m.Groups["val"].Value, out double v))
                return false;
            result = from.Category == Category.Temperature
                ? FromKelvin(ToKelvin(v, from.Symbol), to.Symbol)
                : v * from.Factor / to.Factor;
            targetUnit = to.Symbol;
        }
        else if (currencyPerEur is not null &&
                 TryGetRate(fromSymbol, currencyPerEur, out string fromCode, out double fromRate) &&
                 TryGetRate(toSymbol, currencyPerEur, out string toCode, out double toRate))
        {
            if (!eval.Evaluate(m.Groups["val"].Value, out double v)) return false;
            // Cross rate via EUR: 100 USD to GBP with USD 1.1691 and GBP 0.85 is 100 / 1.1691 *
            // 0.85 ≈ 72.71.
            result = v / fromRate * toRate;
            targetUnit = toCode;
        }
        else
        {
            return false;
        }
        // Overflow or a NaN from the expression is reported as no conversion rather than an odd
        // number.
        if (double.IsNaN(result) || double.IsInfinity(result)) return false;
        // Rounding to 10 significant digits through text hides binary float noise.
        value = double.Parse(result.ToString("G10", CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture); // clean 2.9498000000000004 to 2.9498
        return true;
    }

    private static bool TryGetRate(string token, IReadOnlyDictionary<string, double> currencyPerEur,
        out string code, out double rate)
    {
        if (!CurrencySymbols.TryGetValue(token, out code!))
            code = token.ToUpperInvariant();
        return currencyPerEur.TryGetValue(code, out rate) && rate > 0;
    }

    private static double ToKelvin(double v, string symbol) => symbol switch
    {
        "°C" => v + 273.15,
        "°F" => (v - 32) * 5 / 9 + 273.15,
        _ => v,
    };

    private static double FromKelvin(double k, string symbol) => symbol switch
    {
        "°C" => k - 273.15,
        "°F" => (k - 273.15) * 9 / 5 + 32,
        _ => k,
    };
}
