// Stand-in of the loyalty service of part 007 (its CloudApi): clients and bonuses in memory, purchase calculation, tickets, returns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class GarvaVex : ServiceBase
    {
        public class Client
        {
            public string PhoneNumber, Card, FullName;
            public decimal Bonuses;
        }

        public class Purchase
        {
            public string Txid, Ticket;
            public Client Client;
            public decimal Applied, Collected;
            public bool Confirmed, Refunded;
        }

        public const decimal CashbackPercent = 5;

        public List<Client> Clients { get; } = new List<Client>();
        public Dictionary<string, decimal> Promocodes { get; } = new Dictionary<string, decimal>(); // code -> percent off
        public Dictionary<string, Purchase> Purchases { get; } = new Dictionary<string, Purchase>(); // by txid
        public HashSet<string> Returns { get; } = new HashSet<string>();

        public GarvaVex(int port) : base(port)
        {
        }

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            var request = method == "POST" ? JObject.Parse(body) : new JObject();
            Client client;
            Purchase purchase;
            switch (method + " " + path.TrimEnd('/'))
            {
                case "POST /clients": // issues a client: phoneNumber, card, fullName, bonuses
                    Clients.Add(client = new Client { PhoneNumber = (string)request["phoneNumber"], Card = (string)request["card"], FullName = (string)request["fullName"], Bonuses = (decimal?)request["bonuses"] ?? 0 });
                    return Ok(new JObject { ["client"] = Json(client) });
                case "POST /promocodes": // code, percent
                    Promocodes[(string)request["code"]] = (decimal)request["percent"];
                    return Ok(new JObject());
                case "POST /balance":
                    client = Find((string)request["phoneNumber"], (string)request["card"]);
                    return client == null ? Error(3, null, "Клиент не найден") : Ok(new JObject { ["client"] = Json(client) });
                case "POST /register":
                    var phone = (string)request["phoneNumber"];
                    if (string.IsNullOrEmpty(phone)) return Error(2, "Не указан номер телефона", null);
                    if (Find(phone, null) != null) return Error(4, "Клиент уже зарегистрирован", null);
                    Clients.Add(client = new Client { PhoneNumber = phone, Card = (1000001 + Clients.Count).ToString() });
                    return Ok(new JObject { ["client"] = Json(client), ["bonuses"] = new JArray() });
                case "POST /purchase":
                    return Calculate((string)request["txid"], (JObject)request["calculationQuery"]);
                case "POST /confirm":
                    purchase = Purchases.Values.FirstOrDefault(a => a.Ticket == (string)request["ticket"]);
                    if (purchase == null || purchase.Txid != (string)request["txid"]) return Error(11, "Чек не найден", null);
                    if (!purchase.Confirmed && purchase.Client != null)
                    {
                        if (purchase.Client.Bonuses < purchase.Applied) return Error(9, "Недостаточно бонусов", null);
                        purchase.Client.Bonuses += purchase.Collected - purchase.Applied;
                    }
                    purchase.Confirmed = true;
                    return Ok(new JObject());
                case "POST /return":
                    var transaction = request["transaction"];
                    var id = (string)transaction["id"];
                    if (Returns.Contains(id)) return Error(17, null, "Возврат уже проведен");
                    if (!Purchases.TryGetValue((string)transaction["purchaseId"] ?? "", out purchase) || !purchase.Confirmed) return Error(12, "Покупка не найдена", null);
                    if (purchase.Refunded) return Error(13, null, "Покупка уже возвращена");
                    var refund = (decimal)transaction["refundAmount"];
                    if (refund <= 0) return Error(14, "Сумма возврата должна быть больше нуля", null);
                    if (purchase.Client != null)
                        purchase.Client.Bonuses += purchase.Applied - purchase.Collected;
                    purchase.Refunded = true;
                    Returns.Add(id);
                    return Ok(new JObject { ["Confirmation"] = new JObject { ["refundAmount"] = refund } });
            }
            return (404, new JObject { ["errorCode"] = 404, ["description"] = "Неизвестный метод" }.ToString());
        }

        /// <summary>
        /// Rows are priced as qty * blackPrice - manualDiscount, less the promocode percent, then
        /// rounded down to discountRoundStep; bonuses pay up to the whole rest and the client
        /// collects CashbackPercent of what is paid in money.
        /// </summary>
        private (int, string) Calculate(string txid, JObject query)
        {
            if (string.IsNullOrEmpty(txid)) return Error(1, "Не указан txid", null);
            if (Purchases.TryGetValue(txid, out var old) && old.Confirmed) return Error(17, null, "Покупка уже проведена");
            Client client = null;
            if (query["client"] is JObject c)
            {
                client = Find((string)c["phoneNumber"], (string)c["card"]);
                if (client == null) return Error(3, null, "Клиент не найден");
            }
            var step = (decimal?)query["discountRoundStep"] ?? 0;
            var code = (string)query["promocode"];
            decimal percent = 0;
            JObject promocode = null;
            if (!string.IsNullOrEmpty(code))
                promocode = Promocodes.TryGetValue(code, out percent)
                    ? new JObject { ["applied"] = true }
                    : new JObject { ["applied"] = false, ["error"] = new JObject { ["description"] = "Промокод не найден" } };

            var rows = new JArray();
            decimal total = 0, totalDiscount = 0;
            foreach (var row in query["rows"] ?? new JArray())
            {
                var manual = (decimal?)row["manualDiscount"] ?? 0;
                var sum = (decimal)row["qty"] * (decimal)row["product"]["blackPrice"] - manual;
                var promo = Math.Round(sum * percent / 100, 2);
                var rounding = step > 0 ? (sum - promo) % step : 0;
                total += sum - promo - rounding;
                totalDiscount += promo + rounding;
                rows.Add(new JObject
                {
                    ["qty"] = row["qty"], ["product"] = row["product"],
                    ["discounts"] = new JObject { ["auto"] = 0, ["manual"] = manual, ["promocode"] = promo, ["offer"] = 0, ["rounding"] = rounding }
                });
            }

            var max = client == null ? 0 : Math.Min(Math.Floor(client.Bonuses), Math.Floor(total));
            var apply = (decimal?)query["applyBonuses"] ?? 0;
            if (apply < 0 || apply > max) return Error(9, "Доступно для списания " + max + " бон.", "Недостаточно бонусов");
            var collected = client == null ? 0 : Math.Floor((total - apply) * CashbackPercent / 100);
            var purchase = Purchases[txid] = new Purchase { Txid = txid, Ticket = Guid.NewGuid().ToString("N"), Client = client, Applied = apply, Collected = collected };

            return Ok(new JObject
            {
                ["ticket"] = purchase.Ticket,
                ["clientBonuses"] = client == null ? null : new JObject
                {
                    ["available"] = client.Bonuses, ["pending"] = collected, ["reserved"] = apply, ["total"] = client.Bonuses - apply + collected
                },
                ["calculationResult"] = new JObject
                {
                    ["summary"] = new JObject { ["totalDIscount"] = totalDiscount },
                    ["bonuses"] = new JObject { ["applied"] = apply, ["collected"] = collected, ["maxToApply"] = max },
                    ["rows"] = rows,
                    ["promocode"] = promocode,
                    ["total"] = total
                }
            });
        }

        private Client Find(string phone, string card) =>
            Clients.FirstOrDefault(a => (!string.IsNullOrEmpty(phone) && a.PhoneNumber == phone) || (!string.IsNullOrEmpty(card) && a.Card == card));

        private static JObject Json(Client client) => new JObject
        {
            ["phoneNumber"] = client.PhoneNumber, ["card"] = client.Card, ["cardString"] = client.Card, ["fullName"] = client.FullName, ["bonuses"] = client.Bonuses
        };

        private static (int, string) Ok(JObject answer) => (200, answer.ToString());

        private static (int, string) Error(int code, string hint, string description) =>
            (400, new JObject { ["errorCode"] = code, ["hint"] = hint, ["description"] = description }.ToString());
    }
}
