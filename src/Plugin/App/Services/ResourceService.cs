/*
 * Points the SDK resource service at this plugin's dark and light colour dictionaries and loads
 * them as soon as it is constructed.
 */
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Services
{
    public class ResourceService : Sdk.Wpf.Services.ResourceService
    {
        protected override string DarkThemeUri => "/Plugin;component/App/Wpf/Styles/Theme.Colors.Dark.xaml";
        protected override string LightThemeUri => "/Plugin;component/App/Wpf/Styles/Theme.Colors.Light.xaml";

        public ResourceService()
        {
            Load();
        }
        /// <summary>
        /// Fixed to false, so the dark palette is never selected.
        /// </summary>
        protected override bool IsDarkTheme => false;
    }
}
