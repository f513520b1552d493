/*
 * Holds one Wi-Fi network's descriptive text fields and joins the non-blank ones into a single
 * summary line.
 */
using System.Linq;

namespace PeltaTix.Models;

public class WifiNetworkInfo
{
    public string Ssid { get; set; }
    public string Signal { get; set; }
    public string Security { get; set; }
    public string Encryption { get; set; }
    public string NetworkType { get; set; }

    /// <summary>
    /// Blank or whitespace-only fields are left out, so straight after construction this reads
    /// "Unknown signal · Unknown security".
    /// </summary>
    public string Details
    {
        get
        {
            var parts = new[] { SafeText(Signal), SafeText(Security), SafeText(Encryption), SafeText(NetworkType) }
                .Where(s => !string.IsNullOrEmpty(s));
            return string.Join(" · ", parts);
        }
    }

    public WifiNetworkInfo(string ssid)
    {
        Ssid = ssid;
        Signal = "Unknown signal";
        Security = "Unknown security";
        Encryption = string.Empty;
        NetworkType = string.Empty;
    }

    private static string SafeText(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value;
}
