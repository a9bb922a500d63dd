/*
 * Plain data classes that Newtonsoft serializes to or from the delivery service, plus the settings
 * the client reads for each request. RequestOrderEntity is the body CreateOrder posts, and it
 * nests customer, products, cost and delivery details. ResponseOrderEntity and CourierInfo are
 * read back from GetOrder and GetCourier.
 */
using System;
using System.Collections.Generic;
using Client.MasterDelivery.Enums;

namespace Client.MasterDelivery.Models
{
    public class MasterDeliveryConfig
    {
        /// <summary>
        /// Base address that Send joins to each relative path with "/".
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// Sent as "Bearer " followed by this value on every request.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Edited in the settings window as one comma-separated string and stored as a trimmed
        /// list.
        /// </summary>
        public List<string> DeliverySources { get; set; }
    }
}

namespace Client.MasterDelivery.Models.Courier
{
    public class CourierInfo
    {
        public string CourierName { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Client.MasterDelivery.Models.Order
{
    public class RequestOrderEntity
    {
        public Guid OrderId { get; set; }
        public Guid PlaceId { get; set; }
        public Customer Customer { get; set; }
        public string Comment { get; set; }
        public int PersonCount { get; set; }
        public bool IsForceStart { get; set; }
        public ICollection<Product> Products { get; set; }
        public Cost Cost { get; set; }
        public Delivery Delivery { get; set; }
    }

    public class ResponseOrderEntity
    {
        /// <summary>
        /// Not nullable, so a reply without a status deserializes to the enum's first member (value
        /// 0).
        /// </summary>
        public StatusOrder Status { get; set; }
        public string Comment { get; set; }
        public string CancelReason { get; set; }
    }

    public class Customer
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// Name, Count and Price are fixed at construction and only ExternalId can be changed later;
    /// all four are serialized.
    /// </summary>
    public class Product
    {
        public Product(string name, int count, long price)
        {
            (Name, Count, Price) = (name, count, price);
        }

        public string Name { get; }
        public int Count { get; }
        public long Price { get; }
        public string ExternalId { get; set; }
    }

    public class Cost
    {
    }

    public class Delivery
    {
        public string Region { get; set; }
        public string Street { get; set; }
        public string HouseNumber { get; set; }
        public string FlatNumber { get; set; }
        public string Floor { get; set; }
        public string Entrance { get; set; }
        public string Intercom { get; set; }
        /// <summary>
        /// Left unset, this is DateTime.MinValue and is still serialized.
        /// </summary>
        public DateTime ExpectedTime { get; set; }
        public string Comment { get; set; }
        public string ConsumerData { get; set; }
        public Attributes Attributes { get; set; }
        public Location Location { get; set; }
        /// <summary>
        /// Defaults to None when not assigned.
        /// </summary>
        public PaymentMethod PaymentMethod { get; set; }
    }

    public class Attributes
    {
        public string ShortCode { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
