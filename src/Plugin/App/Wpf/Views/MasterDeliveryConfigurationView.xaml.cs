/*
 * Code-behind for the settings window; the Save handler assumes DataContext holds the view model,
 * which DialogService.ShowDialog assigns before showing.
 */
using System.Windows;
using Plugin.App.Wpf.ViewModels;

namespace Plugin.App.Wpf.Views
{
    public partial class MasterDeliveryConfigurationView : Window
    {
        public MasterDeliveryConfigurationView()
        {
            InitializeComponent();
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            ((MasterDeliveryConfigurationViewModel)DataContext).Save();
            // Closes only after Save returns, so an exception from saving leaves the window open.
            Close();
        }
    }
}
