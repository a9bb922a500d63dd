// Stand-in for iikoFront's API: only what the plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IOperationService
    {
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        Guid GetDepartmentId();
        ICredentials GetCredentials(string pin);
        IEnumerable<User> GetUsers();
        IEnumerable<Reference> GetDeliveryCancelCauses();
        EditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, EditSession editSession);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool print);
        void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, User courier, ICredentials credentials);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, Reference cancelCause, string comment);
        void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderCookingItem> items);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<Tuple<IDeliveryOrder>> BeforeDeleteOrder { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        void AddButton(string caption, Action<IViewManager> callback);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        string ShowKeypadDialog(string title);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IDeliveryOrderStub
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Insert,
        Update
    }

    public class EntityChangedEventArgs<T>
    {
        public T Entity { get; set; }
        public EntityEventType EventType { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public class Reference
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public class User : Reference, ICredentials
    {
        public string Pin { get; set; }
        public bool IsCourier { get; set; }
        public bool IsAdmin { get; set; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Regular,
        Cash,
        CreditCard
    }

    public enum PaymentStatus
    {
        New,
        Processed
    }

    public class PaymentType
    {
        public PaymentTypeKind Kind { get; set; }
    }

    public class PaymentItem
    {
        public PaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum DeliveryStatus
    {
        New,
        Accepted,
        WaitingForDelivery,
        Delivered,
        Cancelled
    }

    public interface IDeliveryOrder : IDeliveryOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        string OriginName { get; }
        Reference Client { get; }
        string Email { get; }
        string Phone { get; }
        string Comment { get; }
        int EstimatedGuestsCount { get; }
        DateTime ExpectedDeliverTime { get; }
        TimeSpan? Duration { get; }
        Address Address { get; }
        double? Latitude { get; }
        double? Longitude { get; }
        IEnumerable<IOrderCookingItem> Items { get; }
        List<PaymentItem> Payments { get; }
        DeliveryStatus DeliveryStatus { get; }
        string CancelComment { get; }
    }

    public class Address
    {
        public Reference Region { get; set; }
        public Reference Street { get; set; }
        public string House { get; set; }
        public string Flat { get; set; }
        public string Floor { get; set; }
        public string Entrance { get; set; }
        public string Doorphone { get; set; }
    }

    public interface IOrderCookingItem
    {
        decimal Amount { get; }
        decimal Cost { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        Reference Product { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderProductItem PrimaryComponent { get; }
    }
}
