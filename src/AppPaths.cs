/*
 * Fixes the per-user folder under local application data that holds the log, the saved login token
 * and the sing-box config.
 */
namespace SanVPN.Windows;

public static class AppPaths
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SanVPN");
    public static readonly string LogFile = Path.Combine(Root, "sanvpn.log");
    public static readonly string TokenFile = Path.Combine(Root, "token");
    public static readonly string ConfigFile = Path.Combine(Root, "sing-box.json");
}
