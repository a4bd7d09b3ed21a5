using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ThymeApp;

// Daily euro reference rates from the European Central Bank feed; no API key
// needed. The last good copy is cached in the data folder; every failure,
// including being offline, falls back to it (or to nothing at all: currency
// queries then simply do not resolve).
internal static class CurrencyRates
{
    private const string RatesUrl = "https://www.ecb.europa.eu/stats/eurofxref/eurofxref-daily.xml";
    private static readonly TimeSpan MaxCacheAge = TimeSpan.FromHours(24);
    private static readonly TimeSpan MinCheckInterval = TimeSpan.FromHours(1);
    private static int refreshing;
    private static DateTime lastCheckUtc = DateTime.MinValue;

    private static string CachePath => Path.Combine(Globals.DefaultDataPath, "currency-rates.xml");

    /// <summary>Units per EUR ("USD" to 1.1691) for the ECB's fixed list of published currencies, or
    /// null when no rates are cached yet.</summary>
    public static IReadOnlyDictionary<string, double>? Rates { get; private set; }

    /// <summary>ECB reference date the rates apply to, or null when Rates is.</summary>
    public static string? RatesDate { get; private set; }

    /// <summary>At most one check an hour, so fresh launches do not hammer the feed.</summary>
    public static void RefreshInBackground()
    {
        // The hour gate runs before the flag swap, so a call inside the interval never claims the
        // flag; the interlock keeps two refreshes from overlapping.
        if (DateTime.UtcNow - lastCheckUtc < MinCheckInterval ||
            Interlocked.Exchange(ref refreshing, 1) == 1)
            return;
        // Stamped before the download, so a failed attempt still waits an hour before the next
        // try.
        lastCheckUtc = DateTime.UtcNow;
        _ = Task.Run(() =>
        {
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Currency rates refresh failed");
            }
            finally
            {
                // Cleared in finally so an exception in Refresh cannot leave refreshing stuck at 1
                // and block all later refreshes.
                Interlocked.Exchange(ref refreshing, 0);
            }
        });
    }

    private static void Refresh()
    {
        var cache = CachePath;
        bool hadCache = File.Exists(cache);
        // Loads the cache only on the first run with no rates in memory, so queries resolve
        // offline even when the download below fails.
        if (Rates is null && hadCache &&
            TryParse(File.ReadAllText(cache), out var cached, out var cachedDate))
            Apply(cached, cachedDate);
        // Age comes from the file's write time, not the ECB date inside it, so a cache written
        // today counts as fresh whatever day it covers.
        if (hadCache && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < MaxCacheAge)
            return; // Cache is less than a day old, nothing to download.
        string xml = Utils.Http.GetStringAsync(RatesUrl).GetAwaiter().GetResult();
        if (!TryParse(xml, out var rates, out var date))
        {
            Log.Warning("Currency rates download could not be parsed");
            return;
        }
        Apply(rates, date);
        // Written to a temp file and then swapped in, so a failed write never leaves a truncated
        // cache; Replace needs the target to exist, hence Move otherwise.
        string temp = cache + ".tmp";
        File.WriteAllText(temp, xml);
        if (File.Exists(cache))
            File.Replace(temp, cache, null);
        else
            File.Move(temp, cache);
    }

    private static void Apply(Dictionary<string, double> rates, string? date)
    {
        // Date is set before Rates, so a reader that sees the new Rates also sees its date.
        RatesDate = date;
        Rates = rates;
    }

    internal static bool TryParse(string xml, out Dictionary<string, double> rates, out string? date)
    {
        rates = null!;
        date = null;
        try
        {
            // Namespace-blind match: Cube and its two attributes are all we use.
            var cubes = XDocument.Parse(xml).Descendants()
                .Where(e => e.Name.LocalName == "Cube").ToList();
            // Only the first Cube carrying a time attribute gives the date.
            date = cubes.Select(c => (string?)c.Attribute("time")).FirstOrDefault(t => t is not null);
            // EUR is seeded at 1 because the feed lists rates against EUR and never the euro
            // itself.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["EUR"] = 1 };
            foreach (var c in cubes)
            {
                string? code = (string?)c.Attribute("currency");
                string? rate = (string?)c.Attribute("rate");
                // Rates that are missing, unparsable, zero or negative are skipped, so the later
                // division by a rate never divides by zero.
                if (code is not null && double.TryParse(rate, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double units) && units > 0)
                    map[code] = units;
            }
            // Fewer than two entries means only the seeded EUR, that is no usable rate at all.
            if (map.Count < 2) return false;
            rates = map;
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
