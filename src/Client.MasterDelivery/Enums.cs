/*
 * Enumerations the delivery client exchanges as JSON: order lifecycle states, payment methods, and
 * the reason code sent when cancelling an order.
 */
namespace Client.MasterDelivery.Enums
{
    public enum StatusOrder
    {
        OrderСreated,
        СourierAccepted,
        CourierReceivedOrder,
        OrderDelivered,
        OrderCanceled,
        ProblemOrder,
        PaymentError
    }

    public enum PaymentMethod
    {
        None,
        ByCash,
        ByCard
    }

    public enum CancelCode
    {
        UserRestaurant
    }
}
