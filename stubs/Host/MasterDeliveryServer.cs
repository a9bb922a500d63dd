// Stand-in for the Master Delivery backend: keeps orders in memory and answers its HTTP API on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Host
{
    public class StoredOrder : ResponseOrderEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public RequestOrderEntity Request { get; set; }
        public CourierInfo Courier { get; set; }

        public bool Cancel(string reason)
        {
            Status = StatusOrder.OrderCanceled;
            CancelReason = reason;
            return true;
        }

        public StoredOrder Change(string json)
        {
            JsonConvert.PopulateObject(json, this);
            return this;
        }
    }

    public class MasterDeliveryServer
    {
        private readonly HttpListener _listener = new HttpListener();

        public MasterDeliveryServer(string url, params Guid[] departmentIds)
        {
            Url = url;
            Places = departmentIds.ToDictionary(id => id, _ => Guid.NewGuid());
            _listener.Prefixes.Add(url + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(_listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }
        public Dictionary<Guid, Guid> Places { get; }
        public Dictionary<Guid, StoredOrder> Orders { get; } = new();

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Guid.TryParse(Regex.Match(path, "[0-9a-f-]{36}").Value, out var id);
            object answer;
            lock (Orders)
            {
                Orders.TryGetValue(id, out var order);
                answer = (context.Request.HttpMethod + " " + path.Replace(id.ToString(), "{id}")) switch
                {
                    "GET /places" => Places.TryGetValue(Guid.Parse(context.Request.QueryString["departmentId"]), out var place) ? place : null,
                    "GET /orders" => Orders.Values,
                    "POST /orders" => Add(new StoredOrder { Request = JsonConvert.DeserializeObject<RequestOrderEntity>(body) }).Id,
                    "GET /orders/{id}" => order,
                    "GET /orders/{id}/courier" => order?.Courier,
                    "POST /orders/{id}/cancel" => order?.Cancel((string)JObject.Parse(body)["comment"]),
                    "POST /orders/{id}/state" => order?.Change(body),
                    _ => null
                };
            }
            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.Close(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)), false);
        }

        private StoredOrder Add(StoredOrder order) => Orders[order.Id] = order;
    }
}
