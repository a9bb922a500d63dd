// Stand-in for iikoFront: runs the plug-in in the in-memory host, beside the Master Delivery stand-in.
using System;
using System.IO;
using System.Linq;
using Client.MasterDelivery.Models;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App;
using Plugin.App.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHost(Path.GetFullPath("configs"));
            var server = new MasterDeliveryServer("http://127.0.0.1:" + (args.FirstOrDefault() ?? "8085"), host.DepartmentId);
            if (!File.Exists(Path.Combine(host.ConfigsDirectory, "master_delivery_config.xml")))
            {
                SaveConfig(host, server.Url);
            }
            host.DeliveryOrderChanged.Subscribe(change => Console.WriteLine(change.Entity));
            host.Keypad = title =>
            {
                Console.Write(title + ": ");
                return Console.ReadLine();
            };
            using var plugin = new MasterDeliveryPlugin();
            Console.WriteLine($"Master Delivery: {server.Url}. Команды: add <файл>, delete <номер> <комментарий>, button, quit");
            for (var line = Console.ReadLine(); line != null && line != "quit"; line = Console.ReadLine())
            {
                var words = line.Split(new[] { ' ' }, 3);
                try
                {
                    switch (words[0])
                    {
                        case "add":
                            host.AddOrder(JsonConvert.DeserializeObject<DeliveryOrder>(File.ReadAllText(words[1])));
                            break;
                        case "delete":
                            host.DeleteOrder(host.Orders.Values.First(o => o.Number == int.Parse(words[1])), words.ElementAtOrDefault(2));
                            break;
                        case "button":
                            host.Button(host);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        public static FrontHost CreateHost(string configsDirectory)
        {
            var host = new FrontHost(Directory.CreateDirectory(configsDirectory).FullName)
            {
                Users =
                {
                    new User { Name = "Администратор", Pin = "1111", IsAdmin = true },
                    new User { Name = "Иван", Pin = "2222", IsCourier = true },
                    new User { Name = "Master Delivery", Pin = new GeneralConstantsService().IikoUserPin }
                },
                CancelCauses = { new Reference { Name = "Отказ гостя" } }
            };
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Integration = host;
            return host;
        }

        public static void SaveConfig(FrontHost host, string server, params string[] deliverySources)
        {
            new MasterDeliveryConfigurationService(host, new CachingService(), null).Save(new MasterDeliveryConfig
            {
                Server = server,
                Token = "host",
                DeliverySources = deliverySources.ToList()
            });
        }
    }
}
