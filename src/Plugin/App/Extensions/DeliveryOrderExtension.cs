/*
 * Converts a front delivery order into the request entity the Master Delivery client sends, and
 * lists the order's cooking items for kitchen printing. ToMDOrder fills the customer and top-level
 * fields itself, then calls GetProducts for the line items and GetDelivery for the address,
 * timing, location and payment method. IsForceStart sets the start flag from the time left before
 * delivery. The extensions read the order and do not change it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Extensions
{
    public static class DeliveryOrderExtension
    {
        
        /// <summary>
        /// Maps a payment kind to the service's payment method. Any kind not listed, and Regular,
        /// ends up as PaymentMethod.None in GetDelivery.
        /// </summary>
        private static readonly Dictionary<PaymentTypeKind, PaymentMethod> PaymentMethods = new()
        {
            [PaymentTypeKind.CreditCard] = PaymentMethod.ByCard,
            [PaymentTypeKind.Cash] = PaymentMethod.ByCash,
            [PaymentTypeKind.Regular] = PaymentMethod.None,
        };

        /// <summary>
        /// A null email or phone becomes an empty string, but the client name is read without a
        /// guard. Cost is sent as an empty object; prices travel only per product.
        /// </summary>
        public static RequestOrderEntity ToMDOrder(this IDeliveryOrder deliveryOrder)
        {
            deliveryOrder.ToJson(Formatting.Indented);
            return new RequestOrderEntity()
            {
                OrderId = deliveryOrder.Id,
                Customer = new Customer()
                {
                    Name = deliveryOrder.Client.Name,
                    Email = deliveryOrder.Email ?? string.Empty,
                    Phone = deliveryOrder.Phone ?? string.Empty
                },
                Comment = deliveryOrder.Comment,
                PersonCount = deliveryOrder.EstimatedGuestsCount,
                IsForceStart = IsForceStart(deliveryOrder.ExpectedDeliverTime, deliveryOrder.Duration),
                Products = deliveryOrder.GetProducts(),
                Cost = new Cost(),
                Delivery = deliveryOrder.GetDelivery()
            };
        }

        /// <summary>
        /// Returns true unless the time left before the expected delivery is longer than the
        /// delivery duration. Example: expected at 12:40, now 12:00, duration 30 min gives 40 &gt;
        /// 30, so false; with a 45 min duration it is true. A null duration makes the lifted
        /// comparison false, so the result is true.
        /// </summary>
        private static bool IsForceStart(System.DateTime expectedDeliverTime, System.TimeSpan? deliveryDuration)
        {
            var timeToStart = expectedDeliverTime - System.DateTime.Now;
            return !(timeToStart > deliveryDuration);
        }

        /// <summary>
        /// Adds one Product per plain product item and one per compound item, taking name and id
        /// from the compound's primary component. Item types matching neither check are left out.
        /// Amount and cost are converted with the current culture.
        /// </summary>
        private static ICollection<Product> GetProducts(this IDeliveryOrder order)
        {
            var products = new List<Product>();
            foreach (var item in order.Items)
            {
                if (item is IOrderProductItem productItem)
                {
                    products.Add(new Product(productItem.Product.Name, productItem.Amount.ToInt(CultureInfo.CurrentCulture), productItem.Cost.ToLong(CultureInfo.CurrentCulture))
                    {
                        ExternalId = productItem.Product.Id.ToString()
                    });
                }
                if (item is IOrderCompoundItem compoundItem)
                {
                    products.Add(new Product(compoundItem.PrimaryComponent.Product.Name, compoundItem.Amount.ToInt(CultureInfo.CurrentCulture), compoundItem.Cost.ToLong(CultureInfo.CurrentCulture))
                    {
                        ExternalId = compoundItem.PrimaryComponent.Product.Id.ToString()
                    });
                }
            }
            return products;
        }
        
        /// <summary>
        /// The expected time is converted to UTC, and the order id doubles as the short code
        /// attribute. Region may be null, but Street is read without a guard.
        /// </summary>
        private static Delivery GetDelivery(this IDeliveryOrder order)
        {
            var delivery = new Delivery()
            {
                Region = order.Address.Region?.Name,
                Floor = order.Address.Floor,
                Entrance = order.Address.Entrance,
                FlatNumber = order.Address.Flat,
                ExpectedTime = order.ExpectedDeliverTime.ToUniversalTime(),
                Comment = order.Comment,
                Street = order.Address.Street.Name,
                Intercom = order.Address.Doorphone,
                ConsumerData = string.Empty,
                HouseNumber = order.Address.House,
                Attributes = new Attributes()
                {
                    ShortCode = order.Id.ToString()
                }
            };
            
            // A location is set only when both latitude and longitude are present. Otherwise it
            // stays as the Delivery constructor left it.
            if (order.Latitude != null)
            {
                if (order.Longitude != null)
                {
                    delivery.Location = new()
                    {
                        Latitude = (double)order.Latitude,
                        Longitude = (double)order.Longitude,
                    };
                }
            }

            // Only the first payment counts. An order with no payments falls back to Regular,
            // which maps to PaymentMethod.None.
            var kind = order.Payments.FirstOrDefault()?.Type.Kind ?? PaymentTypeKind.Regular;
            delivery.PaymentMethod =
                PaymentMethods.TryGetValue(kind, out var paymentMethod) ? paymentMethod : PaymentMethod.None;
            
            return delivery;
        }

        /// <summary>
        /// Keeps only the items that are cooking items, in order. The worker passes this list to
        /// the kitchen print call.
        /// </summary>
        public static List<IOrderCookingItem> GetOrderCookingItems(this IDeliveryOrder order)
        {
            var orderCookingItems = new List<IOrderCookingItem>();
            foreach (var orderItem in order.Items)
            {
                if (orderItem is IOrderCookingItem cookingItem)
                {
                    orderCookingItems.Add(cookingItem);
                }
            }

            return orderCookingItems;
        }
    }
}
