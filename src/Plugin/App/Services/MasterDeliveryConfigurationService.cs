/*
 * Gives the SDK's configuration base class the Master Delivery defaults and the names of the base
 * and user config files. Loading, caching and change notification happen in that base class.
 */
using System.Collections.Generic;
using LazyCache;
using Plugin.Sdk.Services;
using Client.MasterDelivery.Models;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services
{
    public class MasterDeliveryConfigurationService : BaseConfigurationService<MasterDeliveryConfig>
    {
        public MasterDeliveryConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache,
            ILogger logger) : base(integrationService, appCache, logger)
        {
        }

        /// <summary>
        /// Used when no stored configuration applies. The single delivery source here feeds the
        /// worker's filter, so only orders from that origin are forwarded.
        /// </summary>
        protected override MasterDeliveryConfig GetDefaultConfig()
        {
            return new MasterDeliveryConfig()
            {
                Server = "https://backend.dev-mms.md-dev.ru",
                Token = "MASTER_DELIVERY_TOKEN_PLACEHOLDER",
                DeliverySources = new List<string>() {"yandex"}
            };
        }

        protected override string BaseConfigFileName => "base.master_delivery_config.xml";

        protected override string ConfigFileName => "master_delivery_config.xml";
    }
}
