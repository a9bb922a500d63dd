/*
 * Runs the plug-in end to end against the in-memory iikoFront host and a local Master Delivery
 * server. It checks that orders from listed sources are forwarded, that server status changes flow
 * back into host orders, that configuration resolves and reloads, and that the admin PIN check
 * works. One host, one server and one plug-in live in static fields shared by every test, so a
 * test that alters shared state restores it. Server-side state changes are made directly on stored
 * orders and then awaited by polling.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Host;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.App;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Xunit;

namespace Plugin.Tests
{
    public class PluginTests
    {
        private static readonly FrontHost Host = Program.CreateHost(NewDirectory());
        private static readonly MasterDeliveryServer Server = new("http://127.0.0.1:18085", Host.DepartmentId);

        /// <summary>
        /// The config naming this server and the single source "site" is written before the plug-in
        /// is constructed, so the plug-in's first read of the configuration already finds them.
        /// </summary>
        static PluginTests()
        {
            Program.SaveConfig(Host, Server.Url, "site");
            new MasterDeliveryPlugin();
        }

        /// <summary>
        /// Only builds a unique temp path; CreateHost or the caller creates the directory.
        /// </summary>
        private static string NewDirectory() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// Reads order.json from the working directory; the default origin "site" is the configured
        /// source, and AddOrder raises an Insert notification to the plug-in.
        /// </summary>
        private static DeliveryOrder Add(string origin = "site")
        {
            var order = JsonConvert.DeserializeObject<DeliveryOrder>(File.ReadAllText("order.json"));
            order.OriginName = origin;
            Host.AddOrder(order);
            return order;
        }

        /// <summary>
        /// Matches by the host order id the plug-in put into the request; null means the order was
        /// never forwarded to that server.
        /// </summary>
        private static StoredOrder Sent(DeliveryOrder order, MasterDeliveryServer server = null) =>
            (server ?? Server).Orders.Values.FirstOrDefault(o => o.Request.OrderId == order.Id);

        /// <summary>
        /// Changes the stored order in place through PopulateObject, bypassing HTTP, and sets
        /// Comment and CancelReason to the same text; the plug-in only sees this through its own
        /// requests, hence WaitFor.
        /// </summary>
        private static void SetState(DeliveryOrder order, StatusOrder status, string comment = null) =>
            Sent(order).Change(JsonConvert.SerializeObject(new { Status = status, Comment = comment, CancelReason = comment }));

        /// <summary>
        /// Polls for up to 90 seconds and fails the test if the condition never becomes true.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(90)));

        [Fact]
        public void NewOrders_GoToMasterDeliveryConvertedFromListedSourcesOnly()
        {
            // One order is added on a pool thread while another is added here. Both are checked
            // right after AddOrder returns, so forwarding must finish inside the Insert
            // notification even when two arrive at once.
            var (other, order) = (Task.Run(() => Add()), Add());
            Assert.NotNull(Sent(other.Result));
            var (request, delivery) = (Sent(order).Request, Sent(order).Request.Delivery);
            Assert.Equal(new[] { "Пицца 2 900", "Сок 1 150", "Сет 3 1200" }, request.Products.Select(p => $"{p.Name} {p.Count} {p.Price}"));
            // The last request product is the compound item and carries its primary component's
            // product id as ExternalId.
            Assert.Equal(order.Compounds[0].PrimaryComponent.Product.Id.ToString(), request.Products.Last().ExternalId);
            Assert.Equal(("Анна", "Ленина", "1", 37.61, PaymentMethod.ByCard, Server.Places[Host.DepartmentId]),
                (request.Customer.Name, delivery.Street, delivery.HouseNumber, delivery.Location.Longitude, delivery.PaymentMethod, request.PlaceId));
            // "phone" is not among the configured sources, so nothing reaches the server.
            Assert.Null(Sent(Add("phone")));
            var department = Host.DepartmentId;
            // A department unknown to the server makes GET /places answer 404, which the plug-in
            // turns into a problem flag on the order; the real id is restored because Host is
            // shared.
            Host.DepartmentId = Guid.NewGuid();
            var unplaced = Add();
            Host.DepartmentId = department;
            Assert.True(unplaced.HasProblem && unplaced.ProblemComment.StartsWith("Не удалось получить ID ресторана в Master Delivery"));
        }

        [Fact]
        public void StatusChangesAndDeletions_RunTheirHandlers()
        {
            var (delivered, problem, cancelled, deleted) = (Add(), Add(), Add(), Add());
            // Marks the first payment of the order (order.json must have one) as processed before
            // it is deleted; the final assert shows that a later server cancel then leaves this
            // order New and only updates its problem comment.
            problem.Payments[0].Status = PaymentStatus.Processed;
            Host.DeleteOrder(problem, null);
            Host.DeleteOrder(deleted, "changed");
            // The courier is put on the stored order before the accepted state, so the plug-in can
            // copy the name and phone into the host comment.
            Sent(delivered).Courier = new CourierInfo { CourierName = "Пётр", PhoneNumber = "+7900" };
            SetState(delivered, StatusOrder.СourierAccepted);
            SetState(problem, StatusOrder.ProblemOrder, "no address");
            SetState(cancelled, StatusOrder.OrderCanceled, "refused");
            // Waits for all four handlers: all 3 items printed, the problem flagged, the cancel
            // cause set and the deletion sent to the server as a cancel carrying the deletion
            // comment.
            WaitFor(() => delivered.PrintedItems?.Count == 3 && problem.HasProblem && cancelled.CancelCause != null && Sent(deleted).CancelReason != null);
            Assert.Equal(("На заказ назначен курьер Пётр, тел: +7900", true), (delivered.Comment, delivered.ConfirmTime != null));
            Assert.Equal(("no address", StatusOrder.ProblemOrder), (problem.ProblemComment, Sent(problem).Status));
            Assert.Equal((DeliveryStatus.Cancelled, "refused"), (cancelled.DeliveryStatus, cancelled.CancelComment));
            Assert.Equal((StatusOrder.OrderCanceled, "changed"), (Sent(deleted).Status, Sent(deleted).CancelReason));

            SetState(delivered, StatusOrder.CourierReceivedOrder);
            SetState(problem, StatusOrder.PaymentError, "unpaid");
            // After CourierReceivedOrder the host order must be waiting for delivery with the
            // host's courier user assigned, and PaymentError must replace the problem comment.
            WaitFor(() => delivered.DeliveryStatus == DeliveryStatus.WaitingForDelivery && delivered.Courier.IsCourier && problem.ProblemComment == "unpaid");

            SetState(delivered, StatusOrder.OrderDelivered);
            SetState(problem, StatusOrder.OrderCanceled, "cancelled");
            WaitFor(() => delivered.DeliveryStatus == DeliveryStatus.Delivered && delivered.ActualDeliverTime != null && problem.ProblemComment == "cancelled");
            Assert.Equal(DeliveryStatus.New, problem.DeliveryStatus);
        }

        [Fact]
        public void Configuration_IsReadFromUserFileOverBaseFileOverDefaults()
        {
            var host = new FrontHost(Directory.CreateDirectory(NewDirectory()).FullName);
            // Each call builds a fresh cache, so every Get reads the files again instead of
            // returning a previously cached value.
            string Server() => new MasterDeliveryConfigurationService(host, new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))), null).Get().Server;
            // With no files in the new directory, Get returns the default config built in code.
            Assert.Equal("https://backend.dev-mms.md-dev.ru", Server());
            Program.SaveConfig(host, "http://base");
            // Renaming the user file leaves only the base file, which Get then reads.
            File.Move(Path.Combine(host.ConfigsDirectory, "master_delivery_config.xml"), Path.Combine(host.ConfigsDirectory, "base.master_delivery_config.xml"));
            Assert.Equal("http://base", Server());
            // A new user file now exists beside the base file and takes precedence over it.
            Program.SaveConfig(host, "http://user");
            Assert.Equal("http://user", Server());
        }

        [Fact]
        public void SavedConfiguration_SendsTheNextOrderToTheNewServer()
        {
            // The second server knows the same department, so place lookups still succeed once the
            // plug-in switches to it.
            var other = new MasterDeliveryServer("http://127.0.0.1:18086", Host.DepartmentId);
            var viewModel = Sdk.Wpf.PluginContext.Container.Resolve<MasterDeliveryConfigurationViewModel>(new NamedParameter("viewManager", Host));
            viewModel.Server = other.Url;
            viewModel.Save();
            try
            {
                Assert.Contains(other.Url, File.ReadAllText(Path.Combine(Host.ConfigsDirectory, "master_delivery_config.xml")));
                // The next order goes to the new server without restarting the plug-in, so a saved
                // configuration is picked up while the plug-in runs.
                Assert.NotNull(Sent(Add(), other));
            }
            finally
            {
                // Restores the shared configuration so that later tests still send to the first
                // server.
                viewModel.Server = Server.Url;
                viewModel.Save();
            }
        }

        [Theory]
        [InlineData("1111", true)]
        [InlineData("2222", false)]
        [InlineData("0000", false)]
        public void CheckAdminPermission_AcceptsOnlyAnAdministratorsPin(string pin, bool accepted)
        {
            // 1111 belongs to the administrator, 2222 to a courier who is not an admin, and 0000
            // to no user, for which the host throws. Expecting false in that case means
            // CheckAdminPermission turns the failed lookup into a refusal.
            Host.Keypad = _ => pin;
            Assert.Equal(accepted, Host.CheckAdminPermission());
        }
    }
}
