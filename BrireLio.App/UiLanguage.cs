using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BrireLio.App;

internal static class UiLanguage
{
    /// <summary>
    /// Every thread, and WPF's own formatting (which otherwise defaults to en-US), follows the
    /// user's culture.
    /// </summary>
    internal static void Initialize()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
    }
}
