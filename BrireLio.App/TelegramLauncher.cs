using System.ComponentModel;
using System.Diagnostics;

namespace BrireLio.App;

internal static class TelegramLauncher
{
    private const string BotName = "BrireLioBot";

    /// <summary>
    /// Opens the bot with the pairing start parameter in the default handler for t.me links;
    /// false when nothing could open it.
    /// </summary>
    internal static bool OpenBot(string startParameter)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(
                $"https://t.me/{BotName}?start={Uri.EscapeDataString(startParameter)}")
            {
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
