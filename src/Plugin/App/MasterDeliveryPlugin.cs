/*
 * Plugin entry point. The constructor wires every dependency into an Autofac container and
 * publishes it to the SDK's static PluginContext so dialogs can resolve view models. Workers
 * marked with PrecreationAttribute are then resolved eagerly, and a settings button is added.
 * Disposing the plugin disposes the container and the singletons it owns.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Client.MasterDelivery;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.App.Workers;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App
{
    public class MasterDeliveryPlugin : IFrontPlugin
    {
        private static readonly Type[] Workers = { typeof(DeliveryOrderWorker) };
        private readonly IContainer _container;

        public MasterDeliveryPlugin()
        {
            var builder = new ContainerBuilder();
            // The log file goes to a "logs" folder under the host's configs directory.
            builder.RegisterInstance(new LoggerConfiguration().WriteTo
                .File(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "logs", "master_delivery.log")).CreateLogger()).As<ILogger>();
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(PluginContext.Notifications);
            builder.RegisterInstance(PluginContext.Integration);
            // Credentials are fetched once, using a PIN from GeneralConstantsService, and the same
            // instance is reused for the plugin's lifetime.
            builder.RegisterInstance(PluginContext.Operations.GetCredentials(new GeneralConstantsService().IikoUserPin));
            builder.RegisterInstance<IAppCache>(new CachingService());
            builder.RegisterType<MasterDeliveryConfigurationService>().As<BaseConfigurationService<MasterDeliveryConfig>>().SingleInstance();
            // No lifetime is set, so every resolution calls Get again, and each new
            // MasterDeliveryClient takes the configuration current at that moment.
            builder.Register(c => c.Resolve<BaseConfigurationService<MasterDeliveryConfig>>().Get());
            builder.RegisterType<MasterDeliveryClient>().As<IMasterDeliveryClient>();
            builder.RegisterType<ViewService>().As<IViewService>();
            builder.Register<IDialogService>(_ => new Sdk.Wpf.Services.DialogService());
            // The app's concrete ResourceService is registered under the SDK's abstract type,
            // which DialogService.Show resolves to merge theme resources.
            builder.Register<Sdk.Wpf.Services.ResourceService>(_ => new ResourceService());
            builder.RegisterType<MasterDeliveryConfigurationViewModel>();
            builder.RegisterTypes(Workers).SingleInstance();
            // This must run before the worker resolution below and before any dialog opens,
            // because both depend on this container.
            Sdk.Wpf.PluginContext.Container = _container = builder.Build();

            // IsDefined is called with inherit false, so the attribute counts only when it is
            // declared on the worker type itself.
            foreach (var worker in Workers.Where(w => w.IsDefined(typeof(PrecreationAttribute), false)))
            {
                _container.Resolve(worker);
            }
            // The view service is resolved again on each button press, inside the callback.
            PluginContext.Integration.AddButton("Настройки Master Delivery",
                viewManager => _container.Resolve<IViewService>().ShowMasterDeliveryConfiguration(viewManager));
        }

        public void Dispose()
        {
            _container.Dispose();
        }
    }
}
