/*
 * Opens the Master Delivery settings dialog, but only for a user who passes the admin permission
 * check.
 */
using Autofac;
using Plugin.App.Interfaces;
using Resto.Front.Api.UI;
using Serilog;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Services
{
    public class ViewService : IViewService
    {
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;

        public ViewService(ILogger logger, IDialogService dialogService)
        {
            _logger = logger;
            _dialogService = dialogService;
        }

        public void ShowMasterDeliveryConfiguration(IViewManager viewManager)
        {
            if (viewManager.CheckAdminPermission())
            {
                // Passes viewManager to the view model as the named constructor parameter
                // "viewManager", so the argument name must match.
                _dialogService.ShowDialog<MasterDeliveryConfigurationViewModel>(new NamedParameter("viewManager", viewManager));
            }
            else
            {
                // The shown text is an error saying that an administrator PIN is needed to save
                // the data. No dialog is opened.
                _dialogService.ShowNotification("Ошибка",
                    "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.",
                    "Назад");
            }
        }
    }
}
