/*
 * WPF helpers for plugins. They hold the static container the plugin sets at startup and offer a
 * dialog service that finds each window by naming convention and resolves its view model from that
 * container. They also include a keypad check for administrator rights and a base class that loads
 * the dark or light theme. Dialogs work only after Container has been assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        public static IContainer Container { get; set; }
    }
}

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        void ShowDialog<TViewModel>(params Parameter[] parameters);
        void ShowNotification(string title, string message, string buttonText);
    }
}

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            try
            {
                // Only a User whose IsAdmin is true passes; any other credential type or a
                // non-admin user returns false.
                return Resto.Front.Api.PluginContext.Operations.GetCredentials(viewManager.ShowKeypadDialog("Введите пин-код администратора")) is User { IsAdmin: true };
            }
            catch (UnauthorizedAccessException)
            {
                // Rejected PINs that raise this exception also yield false; other exceptions
                // propagate.
                return false;
            }
        }
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    public abstract class ResourceService
    {
        protected abstract string DarkThemeUri { get; }
        protected abstract string LightThemeUri { get; }
        protected abstract bool IsDarkTheme { get; }
        public ResourceDictionary Resources { get; private set; }

        /// <summary>
        /// Subclasses must call Load; until then Resources is null and Show would merge a null
        /// dictionary.
        /// </summary>
        protected void Load() => Resources = new ResourceDictionary { Source = new Uri(IsDarkTheme ? DarkThemeUri : LightThemeUri, UriKind.Relative) };
    }

    public class DialogService : IDialogService
    {
        public void ShowDialog<TViewModel>(params Parameter[] parameters)
        {
            // Replace affects every occurrence, so
            // "Plugin.App.Wpf.ViewModels.MasterDeliveryConfigurationViewModel" becomes
            // "Plugin.App.Wpf.Views.MasterDeliveryConfigurationView", which must exist in the view
            // model's assembly.
            var window = (Window)Activator.CreateInstance(typeof(TViewModel).Assembly.GetType(typeof(TViewModel).FullName.Replace("ViewModel", "View")));
            // The parameters supply constructor arguments the container lacks, such as the
            // IViewManager the settings view model needs.
            window.DataContext = PluginContext.Container.Resolve<TViewModel>(parameters);
            Show(window);
        }

        /// <summary>
        /// The button is a cancel button, so clicking it or pressing Escape closes this modal
        /// window.
        /// </summary>
        public void ShowNotification(string title, string message, string buttonText) => Show(new Window
        {
            Title = title,
            Content = new StackPanel { Children = { new TextBlock { Text = message }, new Button { Content = buttonText, IsCancel = true } } }
        });

        private static void Show(Window window)
        {
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.Resources.MergedDictionaries.Add(PluginContext.Container.Resolve<ResourceService>().Resources);
            // Blocks until the window closes.
            window.ShowDialog();
        }
    }
}
