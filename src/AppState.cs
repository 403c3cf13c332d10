/*
 * Turns the account JSON from the API into a snapshot of display strings for the window, plus the
 * server name and the sing-box config text. Each field read from JSON falls back to an empty
 * string, zero or false when it is missing.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SanVPN.Windows;

public sealed class AppState
{
    /// <summary>
    /// Dates and numbers are formatted for ru-RU, so the decimal separator is a comma: 1.5 GB shows
    /// as 1,5.
    /// </summary>
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public string Email { get; private set; } = string.Empty;
    public bool IsActive { get; private set; }
    public string PlanLabel { get; private set; } = string.Empty;
    public string ExpirationLabel { get; private set; } = string.Empty;
    public string DeviceLabel { get; private set; } = string.Empty;
    public string TrafficLabel { get; private set; } = string.Empty;
    public string ServerName { get; private set; } = string.Empty;
    public string SingBoxConfig { get; private set; } = string.Empty;

    // The API's account answer: raw values, which the client turns into the labels of the window.
    public static AppState FromAccount(JObject account)
    {
        // A missing expiresAt gives null here, so the expiration label becomes empty rather than a
        // default date.
        var expires = (DateTime?)account["expiresAt"];
        var traffic = (long?)account["trafficBytes"] ?? 0;
        return new AppState
        {
            Email = (string?)account["email"] ?? string.Empty,
            IsActive = (bool?)account["active"] ?? false,
            PlanLabel = (string?)account["plan"] ?? string.Empty,
            ExpirationLabel = expires?.ToString("dd.MM.yyyy", Russian) ?? string.Empty,
            DeviceLabel = $"{(int?)account["devicesUsed"] ?? 0} из {(int?)account["deviceLimit"] ?? 0}",
            TrafficLabel = traffic >= 1L << 30
                ? string.Format(Russian, "{0:0.0} ГБ", traffic / (double)(1L << 30))
                : string.Format(Russian, "{0:0} МБ", traffic / (double)(1L << 20)),
            ServerName = (string?)account["serverName"] ?? string.Empty,
            SingBoxConfig = account["singBoxConfig"]?.ToString() ?? string.Empty
        };
    }
}
