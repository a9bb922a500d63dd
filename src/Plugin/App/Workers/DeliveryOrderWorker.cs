/*
 * Syncs delivery orders between the front and the Master Delivery service. New delivery orders are
 * sent to the service 30 seconds after insertion, and each one created there is tracked in an
 * in-memory list. A one-minute timer polls every tracked order's status and runs a handler on each
 * change. The handlers assign the courier, send the order to the kitchen or to the customer, mark
 * it as a problem, cancel it or close it as delivered. Orders deleted locally are recorded and
 * later cancelled on the service when they carry a cancel comment. A configuration change swaps
 * the client and the source filter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Autofac;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Serilog;
using PaymentMethod = Client.MasterDelivery.Enums.PaymentMethod;
using PluginContext = Plugin.Sdk.Wpf.PluginContext;

namespace Plugin.App.Workers
{
    [Precreation]
    public class DeliveryOrderWorker : IWorker, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IAppCache _cache;
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// Maps service orders to local orders. It lives only in memory, so tracking is lost when
        /// the worker is recreated. Entries are added by CreateDeliveryOrder and removed on
        /// cancellation.
        /// </summary>
        private readonly ObservableCollection<MasterDeliveryOrder> _masterDeliveryOrders = new ObservableCollection<MasterDeliveryOrder>();
        /// <summary>
        /// Local order ids captured just before deletion. DeleteDeliveryOrder reads them every
        /// minute; nothing here removes an id.
        /// </summary>
        private readonly ConcurrentBag<Guid> _deletedOrders = new ConcurrentBag<Guid>();
        /// <summary>
        /// Signature for the per-status reactions. The handler gets both the tracking entry and a
        /// freshly read local order.
        /// </summary>
        private delegate void StatusOrderHandler(MasterDeliveryOrder orderInfo, IDeliveryOrder order);
        
        /// <summary>
        /// Status changes without an entry here only update the stored status.
        /// </summary>
        private readonly Dictionary<StatusOrder, StatusOrderHandler> _statusOrderHandlers;
        /// <summary>
        /// Replaced whenever a configuration with a server arrives, so each call uses the latest
        /// client.
        /// </summary>
        private IMasterDeliveryClient _client;
        /// <summary>
        /// Origin names allowed through to the service. A null or empty list lets every order
        /// through.
        /// </summary>
        private List<string> _deliverySources = new();

        public DeliveryOrderWorker(
            ILogger logger,
            ICredentials credentials,
            INotificationService notificationService,
            IAppCache cache,
            IOperationService operationService,
            IMasterDeliveryClient masterDeliveryClient, 
            BaseConfigurationService<MasterDeliveryConfig> configurationService
            )
        {
            _logger = logger;
            _credentials = credentials;
            _operationService = operationService;
            _client = masterDeliveryClient;
            
            _cache = cache;
            
            // Ignores null configurations and those with no server. Otherwise it resolves a new
            // client, passing the configuration as the named parameter "configuration", and takes
            // its source list.
            configurationService.Changed.Where(q => q != null && !String.IsNullOrEmpty(q.Server)).Subscribe(conf =>
            {
                _client = PluginContext.Container.Resolve<IMasterDeliveryClient>(new NamedParameter("configuration",
                    conf));
                _deliverySources = conf.DeliverySources;
            }).DisposeWith(_disposable);

            _deliverySources = configurationService.Get().DeliverySources;
            
            _statusOrderHandlers = new Dictionary<StatusOrder, StatusOrderHandler>
            {
                {StatusOrder.СourierAccepted, CourierAccepted},
                {StatusOrder.PaymentError, PaymentError},
                {StatusOrder.ProblemOrder, ProblemOrder},
                {StatusOrder.OrderCanceled, OrderCanceled},
                {StatusOrder.OrderDelivered, OrderDelivered},
                {StatusOrder.CourierReceivedOrder, CourierReceivedOrder},
            };
            // Only inserts are handled. The 30 second delay runs before the order is read again by
            // id, so CreateDeliveryOrder sees its state after that wait.
            notificationService.DeliveryOrderChanged
                .Where(q => q.EventType == EntityEventType.Insert)
                .Delay(TimeSpan.FromSeconds(30), Scheduler.CurrentThread)
                .Subscribe(CreateDeliveryOrder)
                .DisposeWith(_disposable);

            // The id is saved before deletion because the later cancel flow needs it.
            notificationService.BeforeDeleteOrder.Subscribe(args =>
            {
                if (args.Item1 is IDeliveryOrder order)
                {
                    _deletedOrders.Add(order.Id);
                }
            }).DisposeWith(_disposable);

            // Status polling runs before the deletion sweep on each one-minute tick. All
            // subscriptions are collected in _disposable and end when Dispose is called.
            Observable
                .Interval(TimeSpan.FromMinutes(1))
                .Subscribe(_ =>
                {
                    CheckOrder();
                    DeleteDeliveryOrder();
                })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Courier data comes from the service and is written into the delivery comment, which
        /// SendOrderToKitchen sets before printing.
        /// </summary>
        private void CourierAccepted(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            var courierInfo = _client.GetCourier(orderInfo.MasterDeliveryId);
            SendOrderToKitchen(orderInfo.IikoDeliveryOrderId, $"На заказ назначен курьер {courierInfo.CourierName}, тел: {courierInfo.PhoneNumber}");
        }

        /// <summary>
        /// Prepares the delivery, waits 5 s and reads it again so the status check sees the result.
        /// Only when it is Accepted does it assign the cached courier, wait, read again and send.
        /// The log line is written in either case.
        /// </summary>
        private void CourierReceivedOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            _operationService.PrepareDeliveryForSending(_credentials, order, false);
            Thread.Sleep(TimeSpan.FromSeconds(5));
            order = _operationService.GetDeliveryOrderById(order.Id);
            var courierInfo = _client.GetCourier(orderInfo.MasterDeliveryId);
            if (order.DeliveryStatus == DeliveryStatus.Accepted)
            {
                _operationService.ChangeDeliveryCourier(true, order, _operationService.GetCourier(_cache), _credentials);
                Thread.Sleep(TimeSpan.FromSeconds(5));
                order = _operationService.GetDeliveryOrderById(order.Id);
                _operationService.SendDelivery(_credentials, order);
            }
            _logger?.Information("Заказ №{0} был отправлен клиенту.\r\nКурьер - {1}\r\nТелефон - {2}", order.Number, courierInfo.CourierName, courierInfo.PhoneNumber);
        }

        /// <summary>
        /// Uses the service's order comment as the problem text.
        /// </summary>
        private void PaymentError(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            var orderInformation = _client.GetOrder(orderInfo.MasterDeliveryId);
            OrderMarkProblem(orderInformation.Comment, order);
            _logger?.Information("Заказ {0} был помечен проблемным из-за проблем с оплатой", order.Number);
        }

        private void ProblemOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            var orderInformation = _client.GetOrder(orderInfo.MasterDeliveryId);
            OrderMarkProblem(orderInformation.Comment, order);
            _logger?.Information("Заказ {0} был помечен проблемным по причине - {1}", order.Number, orderInformation.Comment);
        }

        /// <summary>
        /// If any payment is already processed, the order is marked as a problem rather than
        /// cancelled. Either way the tracking entry is removed. Errors are logged here and not
        /// passed on, so CheckOrder still stores the new status.
        /// </summary>
        private void OrderCanceled(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            try
            {
                var orderInformation = _client.GetOrder(orderInfo.MasterDeliveryId);
                if (order.Payments.Any(q => q.Status == PaymentStatus.Processed))
                {
                    OrderMarkProblem(orderInformation.CancelReason, order);
                }
                else
                {
                    _operationService.CancelNewDelivery(_credentials, order, _operationService.GetCancelCause(_cache),
                        orderInformation.CancelReason);
                }
                
                _masterDeliveryOrders.Remove(orderInfo);
                _logger?.Information("Заказ {0} был отменен - {1}", order.Number, orderInformation.CancelReason);
            }
            catch (Exception exception)
            {
                _logger?.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Acts only on orders waiting for delivery. Setting delivered and the actual delivery time
        /// share one edit session, so both are submitted together.
        /// </summary>
        private void OrderDelivered(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            if (order.DeliveryStatus == DeliveryStatus.WaitingForDelivery)
            {
                var editSession = _operationService.CreateEditSession();
                editSession.SetDeliveryDelivered(order);
                editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, order);
                _operationService.SubmitChanges(_credentials, editSession);
                _logger?.Information("Заказ {0} был доставлен", order.Number);
            }
        }

        /// <summary>
        /// Checks each recorded id every tick. Only orders with a non-empty cancel comment are
        /// cancelled on the service, with the restaurant-user code and that comment. The tracking
        /// entry is dropped only when the service reports success. A deleted order that was never
        /// tracked throws, and the error is logged.
        /// </summary>
        private void DeleteDeliveryOrder()
        {
            if (_deletedOrders.Any())
            {
                foreach (var id in _deletedOrders)
                {
                    var order = _operationService.GetDeliveryOrderById(id);
                    if (!String.IsNullOrEmpty(order.CancelComment))
                    {
                        try
                        {
                            var orderInfo = _masterDeliveryOrders.FirstOrDefault(q =>
                                q.IikoDeliveryOrderId.Equals(order.Id)) ?? throw new ArgumentNullException();
                            if (_client.CancelOrder(orderInfo.MasterDeliveryId, CancelCode.UserRestaurant,
                                    order.CancelComment))
                            {
                                _masterDeliveryOrders.Remove(orderInfo);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger?.Error(e, "{0}", e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loops over a copy because handlers such as OrderCanceled remove entries, and changing
        /// the collection during enumeration would throw. A null status or a missing local order
        /// throws and is logged per order.
        /// </summary>
        private void CheckOrder()
        {
            if (_masterDeliveryOrders.Count > 0)
            {
                foreach (var orderInfo in _masterDeliveryOrders.ToList())
                {
                    try
                    {
                        var status = _client.CheckOrderStatus(orderInfo.MasterDeliveryId) ??
                                     throw new ArgumentNullException();

                        if (orderInfo.MasterDeliveryStatus != status)
                        {
                            var order =
                                _operationService.GetDeliveryOrderById(orderInfo.IikoDeliveryOrderId) ??
                                throw new ArgumentNullException();
                            if (_statusOrderHandlers.ContainsKey(status))
                            {
                                _statusOrderHandlers[status].Invoke(orderInfo, order);
                            }

                            // Stored after the handler, so each change is handled once. If the
                            // handler throws, this line is skipped and the same change is handled
                            // again on the next tick.
                            orderInfo.MasterDeliveryStatus = status;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger?.Error(e, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background scheduler through the SDK's static Operations, not through
        /// _operationService. Comment and confirm time are submitted before the cooking items are
        /// printed. A failure is logged as a warning and rethrown.
        /// </summary>
        private void SendOrderToKitchen(Guid orderId, string comment)
        {
            _ = Observable.Start(() =>
            {
                try
                {
                    var order = Resto.Front.Api.PluginContext.Operations.GetDeliveryOrderById(orderId) ??
                                throw new ArgumentNullException("confirmOrder",
                                    $"не удалось найти заказ {orderId}");
                    var editSession = Resto.Front.Api.PluginContext.Operations.CreateEditSession();
                    editSession.ChangeDeliveryComment(comment, order);
                    editSession.ChangeDeliveryConfirmTime(DateTime.Now, order);
                    Resto.Front.Api.PluginContext.Operations.SubmitChanges(_credentials, editSession);
                    Resto.Front.Api.PluginContext.Operations.PrintOrderItems(_credentials, order, order.GetOrderCookingItems());
                    _logger?.Information($"Заказ {order.Number} был передан на кухню");
                }
                catch (Exception exception)
                {
                    _logger?.Warning(exception, "При попытке отправить заказ на кухню произошел сбой: {ExMessage}",
                        exception.Message);
                    throw;
                }
            });
        }

        /// <summary>
        /// The source filter returns early, so filtered orders are never tracked. The place id
        /// comes from the current department. A new entry starts at OrderCreated, so the first
        /// status change is detected against that.
        /// </summary>
        private void CreateDeliveryOrder(EntityChangedEventArgs<IDeliveryOrder> args)
        {
            IDeliveryOrder order = null;
            try
            {
                order = _operationService.GetDeliveryOrderById(args.Entity.Id) ??
                        throw new ArgumentNullException(nameof(order),
                            $"Не удалось получить заказ доставки с ID {args.Entity.Id}");
                if (_deliverySources != null && _deliverySources.Any() && !_deliverySources.Contains(order.OriginName)) return;
                var request = order.ToMDOrder();
                request.PlaceId = _client.GetPlaceId(_operationService.GetDepartmentId()) ??
                                  throw new ArgumentNullException(nameof(request.PlaceId),
                                      "Не удалось получить ID ресторана в Master Delivery");

                var newOrderId = _client.CreateOrder(request) ??
                                 throw new ArgumentNullException("newOrderId",
                                     "Не удалось получить ID для нового заказа доставки от службы Master Delivery");
                var masterDeliveryOrder = new MasterDeliveryOrder
                {
                    MasterDeliveryId = newOrderId,
                    IikoDeliveryOrderId = order.Id,
                    MasterDeliveryStatus = StatusOrder.OrderСreated
                };

                _masterDeliveryOrders.Add(masterDeliveryOrder);

                _logger?.Information("Заказ {0} был передан в службу Master Delivery \r\n {1}", order.Number, masterDeliveryOrder.ToJson(Formatting.Indented));
            }
            catch (Exception exception)
            {
                // order is null only when the first lookup failed. Otherwise the error message is
                // written to the order as a problem comment.
                if (order != null)
                {
                    OrderMarkProblem(exception.Message, order);
                }
            
                _logger?.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// A null order is ignored. The problem comment and flag go in one edit session.
        /// </summary>
        private void OrderMarkProblem(string comment, IDeliveryOrder order)
        {
            if (order != null)
            {
                var editSession = _operationService.CreateEditSession();
                editSession.ChangeDeliveryProblemComment(comment, order);
                editSession.ChangeDeliveryProblemStatus(true, order);
                _operationService.SubmitChanges(_credentials, editSession);
            }
        }

        public void Dispose()
        {
            _disposable?.Dispose();
        }
    }
}
