/*
 * View model for the settings window. It copies the current configuration into editable strings
 * and, on Save, writes a new configuration object back through the same configuration service.
 */
using System;
using System.Linq;
using Client.MasterDelivery.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api.UI;

namespace Plugin.App.Wpf.ViewModels
{
    public class MasterDeliveryConfigurationViewModel
    {
        private readonly BaseConfigurationService<MasterDeliveryConfig> _configurationService;

        public MasterDeliveryConfigurationViewModel(IViewManager viewManager,
            BaseConfigurationService<MasterDeliveryConfig> configurationService)
        {
            _configurationService = configurationService;
            var config = configurationService.Get();
            Server = config.Server;
            Token = config.Token;
            // A list of "a" and "b" is shown as "a, b".
            DeliverySources = string.Join(", ", config.DeliverySources);
        }

        public string Server { get; set; }
        public string Token { get; set; }
        public string DeliverySources { get; set; }

        public void Save()
        {
            // "a, b,,c" saves as ["a","b","c"]. An entry of only spaces is not removed by the
            // split and becomes an empty string after Trim.
            _configurationService.Save(new MasterDeliveryConfig
            {
                Server = Server,
                Token = Token,
                DeliverySources = DeliverySources.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(source => source.Trim()).ToList()
            });
        }
    }
}
