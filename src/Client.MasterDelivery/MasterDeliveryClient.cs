/*
 * HTTP client for the delivery service, with its interface. Each public method builds a path
 * relative to the configured server and passes it to Send, which attaches the bearer token and
 * sends a GET when there is no body or a POST when there is. Send then deserializes the JSON reply
 * into the requested type. A WebException is turned into the default of that type, so callers see
 * null for Guid?, reference types and StatusOrder?, and false for CancelOrder. CheckOrderStatus
 * makes its own GetOrder request.
 */
using System;
using System.Net;
using System.Text;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;

namespace Client.MasterDelivery.Interfaces
{
    public interface IMasterDeliveryClient
    {
        Guid? GetPlaceId(Guid departmentId);
        Guid? CreateOrder(RequestOrderEntity order);
        ResponseOrderEntity GetOrder(Guid id);
        StatusOrder? CheckOrderStatus(Guid id);
        CourierInfo GetCourier(Guid id);
        bool CancelOrder(Guid id, CancelCode code, string comment);
    }
}

namespace Client.MasterDelivery
{
    public class MasterDeliveryClient : Interfaces.IMasterDeliveryClient
    {
        private readonly MasterDeliveryConfig _configuration;

        public MasterDeliveryClient(MasterDeliveryConfig configuration)
        {
            _configuration = configuration;
        }

        public Guid? GetPlaceId(Guid departmentId) => Send<Guid?>($"places?departmentId={departmentId}");
        public Guid? CreateOrder(RequestOrderEntity order) => Send<Guid?>("orders", order);
        public ResponseOrderEntity GetOrder(Guid id) => Send<ResponseOrderEntity>($"orders/{id}");
        /// <summary>
        /// Returns null when GetOrder returned null, for example after a failed request.
        /// </summary>
        public StatusOrder? CheckOrderStatus(Guid id) => GetOrder(id)?.Status;
        public CourierInfo GetCourier(Guid id) => Send<CourierInfo>($"orders/{id}/courier");

        /// <summary>
        /// With Newtonsoft's default settings the enum is written as a number, so this body looks
        /// like {"code":0,"comment":"..."}.
        /// </summary>
        public bool CancelOrder(Guid id, CancelCode code, string comment) =>
            Send<bool>($"orders/{id}/cancel", new { code, comment });

        /// <summary>
        /// Builds a fresh WebClient for each call and disposes it afterwards, so no headers carry
        /// over between requests.
        /// </summary>
        private T Send<T>(string path, object body = null)
        {
            using var web = new WebClient { Encoding = Encoding.UTF8 };
            web.Headers[HttpRequestHeader.Authorization] = "Bearer " + _configuration.Token;
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            // Joined with a single slash, so a Server of "X" and path "orders" gives "X/orders"; a
            // Server ending in "/" would produce a double slash.
            var url = _configuration.Server + "/" + path;
            try
            {
                return JsonConvert.DeserializeObject<T>(body == null
                    ? web.DownloadString(url)
                    : web.UploadString(url, JsonConvert.SerializeObject(body)));
            }
            catch (WebException)
            {
                // Other exceptions, such as JSON deserialization errors, are not caught here and
                // reach the caller.
                return default;
            }
        }
    }
}
