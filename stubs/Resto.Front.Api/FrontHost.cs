// Stand-in for the iikoFront host: its orders, users and notifications, kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public string OriginName { get; set; }
        public Reference Client { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Comment { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public TimeSpan? Duration { get; set; }
        public Address Address { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public List<ProductItem> Products { get; set; } = new();
        public List<CompoundItem> Compounds { get; set; } = new();
        public IEnumerable<IOrderCookingItem> Items => Products.Concat<IOrderCookingItem>(Compounds);
        public List<PaymentItem> Payments { get; set; } = new();
        public DeliveryStatus DeliveryStatus { get; set; }
        public string CancelComment { get; set; }
        public Reference CancelCause { get; set; }
        public bool HasProblem { get; set; }
        public string ProblemComment { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public User Courier { get; set; }
        public List<IOrderCookingItem> PrintedItems { get; set; }

        public override string ToString() => $"Заказ {Number}: {DeliveryStatus} {ActualDeliverTime}, курьер {Courier?.Name}, " +
            $"{Comment} {ConfirmTime}, печать {PrintedItems?.Count}, проблема {ProblemComment}, отмена {CancelComment}";
    }

    public class ProductItem : IOrderProductItem
    {
        public Reference Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public ProductItem PrimaryComponent { get; set; }
        IOrderProductItem IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
    }

    public class FrontHost : IOperationService, INotificationService, IPluginIntegrationService, IViewManager
    {
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new();
        private readonly Subject<Tuple<IDeliveryOrder>> _beforeDeleteOrder = new();

        public FrontHost(string configsDirectory)
        {
            ConfigsDirectory = configsDirectory;
        }

        public string ConfigsDirectory { get; }
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
        public ConcurrentDictionary<Guid, DeliveryOrder> Orders { get; } = new();
        public List<User> Users { get; } = new();
        public List<Reference> CancelCauses { get; } = new();
        public Action<IViewManager> Button { get; private set; }
        public Func<string, string> Keypad { get; set; }
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<Tuple<IDeliveryOrder>> BeforeDeleteOrder => _beforeDeleteOrder;

        public void AddOrder(DeliveryOrder order)
        {
            Orders[order.Id] = order;
            _deliveryOrderChanged.OnNext(new() { Entity = order, EventType = EntityEventType.Insert });
        }

        public void DeleteOrder(DeliveryOrder order, string cancelComment)
        {
            order.CancelComment = cancelComment;
            _beforeDeleteOrder.OnNext(Tuple.Create<IDeliveryOrder>(order));
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid id) => Orders.TryGetValue(id, out var order) ? order : null;

        public Guid GetDepartmentId() => DepartmentId;

        public ICredentials GetCredentials(string pin) =>
            Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("Неверный пин-код");

        public IEnumerable<User> GetUsers() => Users;
        public IEnumerable<Reference> GetDeliveryCancelCauses() => CancelCauses;
        public EditSession CreateEditSession() => new();

        public void SubmitChanges(ICredentials credentials, EditSession editSession)
        {
            foreach (var (order, change) in editSession.Changes)
            {
                Change(order, change);
            }
        }

        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool print) =>
            Change(order, o => o.DeliveryStatus = DeliveryStatus.Accepted);

        public void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, User courier, ICredentials credentials) =>
            Change(order, o => o.Courier = courier);

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            Change(order, o => o.DeliveryStatus = DeliveryStatus.WaitingForDelivery);

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, Reference cancelCause, string comment) =>
            Change(order, o => (o.DeliveryStatus, o.CancelCause, o.CancelComment) = (DeliveryStatus.Cancelled, cancelCause, comment));

        public void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderCookingItem> items) =>
            Change(order, o => o.PrintedItems = items.ToList());

        public string GetConfigsDirectoryPath() => ConfigsDirectory;
        public void AddButton(string caption, Action<IViewManager> callback) => Button = callback;
        public string ShowKeypadDialog(string title) => Keypad(title);

        private void Change(IDeliveryOrderStub order, Action<DeliveryOrder> change)
        {
            change((DeliveryOrder)order);
            _deliveryOrderChanged.OnNext(new() { Entity = (DeliveryOrder)order, EventType = EntityEventType.Update });
        }
    }

    public class EditSession
    {
        public List<(IDeliveryOrderStub, Action<DeliveryOrder>)> Changes { get; } = new();

        public void ChangeDeliveryComment(string comment, IDeliveryOrderStub order) => Changes.Add((order, o => o.Comment = comment));
        public void ChangeDeliveryConfirmTime(DateTime time, IDeliveryOrderStub order) => Changes.Add((order, o => o.ConfirmTime = time));
        public void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrderStub order) => Changes.Add((order, o => o.ActualDeliverTime = time));
        public void SetDeliveryDelivered(IDeliveryOrderStub order) => Changes.Add((order, o => o.DeliveryStatus = DeliveryStatus.Delivered));
        public void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order) => Changes.Add((order, o => o.ProblemComment = comment));
        public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order) => Changes.Add((order, o => o.HasProblem = hasProblem));
    }
}
