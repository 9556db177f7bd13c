// Stand-in of the loyalty service 006 talks to (behind its EndPoint setting): token login, locations, products,
// contacts, points with reservations, vouchers with redemptions, gift cards and transactions, all in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Tallavan : ServiceBase
    {
        /// <summary>Money worth of one point.</summary>
        public const decimal PointValue = 0.1m;

        public class Contact { public long Id; public string Mobile, FirstName, LastName; public decimal Points; }
        public class Reservation { public long Code, ContactId; public decimal Points; public string State = "held"; }
        public class Voucher { public string Code, Description, ImageUrl; public decimal Value; public string State = "free"; }
        public class Redemption { public string Id, Voucher; public decimal Amount; public string State = "pending"; }

        public Dictionary<string, string> Users { get; } = new Dictionary<string, string> { ["till"] = "till" };
        public Dictionary<string, string> Locations { get; } = new Dictionary<string, string> { ["101"] = "Main" };
        public Dictionary<long, string> Groups { get; } = new Dictionary<long, string>();
        public Dictionary<string, JObject> Products { get; } = new Dictionary<string, JObject>();
        public List<Contact> Contacts { get; } = new List<Contact> { new Contact { Id = 1001, Mobile = "5550101", FirstName = "Ann", LastName = "Lee", Points = 500 } };
        public Dictionary<long, Reservation> Reservations { get; } = new Dictionary<long, Reservation>();
        public Dictionary<string, Voucher> Vouchers { get; } = new Dictionary<string, Voucher> { ["VOUCH10"] = new Voucher { Code = "VOUCH10", Description = "10.00 off", Value = 10m } };
        public Dictionary<string, Redemption> Redemptions { get; } = new Dictionary<string, Redemption>();
        public Dictionary<string, decimal> GiftCards { get; } = new Dictionary<string, decimal> { ["GC100"] = 100m };
        /// <summary>Withdrawn and not yet refunded, per gift card and order.</summary>
        public Dictionary<string, decimal> Withdrawals { get; } = new Dictionary<string, decimal>();
        public List<JObject> Transactions { get; } = new List<JObject>();

        /// <summary>How long a token given at login is accepted.</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

        private readonly Dictionary<string, DateTimeOffset> tokens = new Dictionary<string, DateTimeOffset>();
        private long lastCode = 7000;

        public Tallavan(int port) : base(port)
        {
        }

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            path = Uri.UnescapeDataString(path).Trim('/');
            var q = HttpUtility.ParseQueryString(query ?? "");
            if (path == "token")
                return Token(HttpUtility.ParseQueryString(body ?? ""));
            if (path.StartsWith("images/"))
                return Image(path.Substring(7));
            var auth = headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var expires) || expires <= DateTimeOffset.UtcNow)
                return (401, "{\"Message\":\"Authorization has been denied for this request.\"}");
            var b = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            switch (path)
            {
                case "api/Location/Get":
                    return Ok(new JObject { ["Error"] = new JArray(), ["Locations"] = new JArray(Locations.Select(l => new JObject { ["LocationID"] = l.Key, ["LocationName"] = l.Value, ["Suspended"] = false })) });
                case "api/Product/GetProductGroups":
                    return Ok(new JObject { ["ListProductGroup"] = new JArray(Groups.Where(g => q["GroupName"] == null || g.Value == q["GroupName"]).Select(g => new JObject { ["GroupID"] = g.Key, ["GroupName"] = g.Value })) });
                case "api/Product/PostProductGroup":
                    return PostGroup((string)b["GroupName"]);
                case "api/Product/Post":
                    return PostProducts((JArray)b["ProductsList"]);
                case "api/Contact/GetContactIDsByMobile":
                    var found = Contacts.Where(c => c.Mobile == q["Mobile"]).ToList();
                    return found.Any() ? Ok(new JObject { ["CtcIDs"] = new JArray(found.Select(c => new JObject { ["CtcID"] = c.Id })) }) : Fail("Contact not found");
                case "api/Loyalty/GetCustomerDetails":
                    var contact = FindContact(q["customerid"]);
                    return contact == null ? Fail("Customer not found") : Ok(new JObject { ["CustomerID"] = contact.Id, ["FirstName"] = contact.FirstName, ["LastName"] = contact.LastName, ["MemberNumber"] = contact.Mobile });
                case "api/Loyalty/GetBalance":
                    var holder = FindContact(q["customerid"]);
                    return holder == null ? (404, "{}") : (200, new JObject { ["PointBalance"] = holder.Points, ["CashBalance"] = holder.Points * PointValue }.ToString());
                case "api/Loyalty/ReservePointsByAmount":
                    return Reserve(FindContact((string)b["CustomerID"]), (decimal)b["Amount"]);
                case "api/Loyalty/CancelReservePoints":
                    return CancelReservation((long)b["PointsReservationCode"]);
                case "api/Voucher/Get":
                    return GetVoucher(q["vouchercode"]);
                case "api/Basket/RedeemBenefit":
                    return Redeem((string)b["VoucherCode"], b["Basket"]?["BasketItems"]?.Sum(i => (decimal)i["TotalAmount"]) ?? 0m);
                case "api/Basket/ConfirmRedeemBenefit":
                    return ChangeRedemption((string)b["RedemptionID"], "confirmed");
                case "api/Basket/RevertBenefitRedemption":
                    return ChangeRedemption((string)b["RedemptionID"], "reverted");
                case "api/GiftCard/Get":
                    return GiftCards.TryGetValue(q["GiftCard"] ?? "", out var balance) ? Ok(new JObject { ["Balance"] = balance }) : Fail("Unknown gift card");
                case "api/GiftCard/Withdraw":
                    return Withdraw((string)b["GiftCard"], (decimal)b["Amount"], (string)b["ExternalID"]);
                case "api/GiftCard/Refund":
                    return Refund((string)b["GiftCard"], (decimal)b["Amount"], (string)b["ExternalID"]);
                case "api/Transaction/Post":
                    return PostTransaction(b);
                default:
                    return (404, "{\"Message\":\"No such resource.\"}");
            }
        }

        private static (int, string) Ok(JObject answer)
        {
            answer["Response"] = true;
            if (answer["Error"] == null)
                answer["Error"] = "";
            return (200, answer.ToString(Formatting.None));
        }

        private static (int, string) Fail(string error) => (200, new JObject { ["Response"] = false, ["Error"] = error }.ToString(Formatting.None));

        private static (int, string) FailList(string error) => (200, new JObject { ["Response"] = false, ["Error"] = new JArray(error) }.ToString(Formatting.None));

        private (int, string) Token(NameValueCollection form)
        {
            if (form["grant_type"] != "password" || !Users.TryGetValue(form["username"] ?? "", out var password) || password != form["password"])
                return (400, "{\"error\":\"invalid_grant\",\"error_description\":\"The user name or password is incorrect.\"}");
            var token = Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.UtcNow;
            tokens[token] = now + TokenLifetime;
            return (200, new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = (long)TokenLifetime.TotalSeconds, ["userName"] = form["username"], [".issued"] = now, [".expires"] = tokens[token] }.ToString(Formatting.None));
        }

        private Contact FindContact(string id) => Contacts.FirstOrDefault(c => c.Id.ToString() == id);

        private (int, string) PostGroup(string name)
        {
            if (string.IsNullOrEmpty(name) || Groups.ContainsValue(name))
                return Fail("Group name empty or taken");
            Groups[Groups.Count + 1] = name;
            return Ok(new JObject());
        }

        private (int, string) PostProducts(JArray products)
        {
            if (products == null || products.Any(p => !Groups.ContainsKey((long)p["GroupID"]) || string.IsNullOrEmpty((string)p["ProductCode"])))
                return Fail("Unknown group or missing product code");
            foreach (JObject product in products)
                Products[(string)product["ProductCode"]] = product;
            return Ok(new JObject());
        }

        private (int, string) Reserve(Contact contact, decimal amount)
        {
            if (contact == null)
                return Fail("Customer not found");
            var points = amount / PointValue;
            if (amount <= 0 || contact.Points < points)
                return Fail("Not enough points");
            contact.Points -= points;
            var reservation = new Reservation { Code = ++lastCode, ContactId = contact.Id, Points = points };
            Reservations[reservation.Code] = reservation;
            return Ok(new JObject { ["PointsReservationCode"] = reservation.Code });
        }

        /// <summary>Gives back the points of a held reservation, or of one a transaction has spent.</summary>
        private (int, string) CancelReservation(long code)
        {
            if (!Reservations.TryGetValue(code, out var reservation) || reservation.State == "cancelled")
                return Fail("Unknown reservation code");
            FindContact(reservation.ContactId.ToString()).Points += reservation.Points;
            reservation.State = "cancelled";
            return Ok(new JObject());
        }

        private (int, string) GetVoucher(string code)
        {
            if (code == null || !Vouchers.TryGetValue(code, out var voucher))
                return Fail("Unknown voucher");
            if (voucher.State != "free")
                return Fail("Voucher already used");
            return Ok(new JObject { ["VoucherCode"] = code, ["Description"] = voucher.Description, ["ImageUrl"] = voucher.ImageUrl ?? $"http://127.0.0.1:{Port}/images/{code}.png" });
        }

        /// <summary>The voucher's picture, drawn as SVG text (the listener answers text only).</summary>
        private (int, string) Image(string name)
        {
            var code = name.Replace(".png", "");
            return Vouchers.TryGetValue(code, out var voucher)
                ? (200, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"240\" height=\"60\"><text x=\"10\" y=\"35\">{code}: {voucher.Description}</text></svg>")
                : (404, "");
        }

        private (int, string) Redeem(string code, decimal basketTotal)
        {
            if (code == null || !Vouchers.TryGetValue(code, out var voucher) || voucher.State != "free")
                return FailList("Voucher unknown or already used");
            voucher.State = "pending";
            var redemption = new Redemption { Id = Guid.NewGuid().ToString("N"), Voucher = code, Amount = Math.Min(voucher.Value, basketTotal) };
            Redemptions[redemption.Id] = redemption;
            return Ok(new JObject { ["Error"] = new JArray(), ["DiscountItem"] = new JObject { ["RedemptionID"] = redemption.Id, ["DiscountAmount"] = redemption.Amount, ["VoucherCode"] = code } });
        }

        /// <summary>Confirms a pending redemption, or reverts a pending or confirmed one (the voucher is free again).</summary>
        private (int, string) ChangeRedemption(string id, string state)
        {
            if (id == null || !Redemptions.TryGetValue(id, out var redemption) || redemption.State == "reverted" || redemption.State == state)
                return FailList("Unknown redemption");
            redemption.State = state;
            Vouchers[redemption.Voucher].State = state == "reverted" ? "free" : "used";
            return Ok(new JObject { ["Error"] = new JArray() });
        }

        private (int, string) Withdraw(string card, decimal amount, string orderId)
        {
            if (card == null || !GiftCards.TryGetValue(card, out var balance))
                return Fail("Unknown gift card");
            if (amount <= 0 || balance < amount)
                return Fail("Not enough on the gift card");
            GiftCards[card] = balance - amount;
            Withdrawals.TryGetValue(card + "/" + orderId, out var withdrawn);
            Withdrawals[card + "/" + orderId] = withdrawn + amount;
            return Ok(new JObject { ["RemainingBalance"] = GiftCards[card] });
        }

        private (int, string) Refund(string card, decimal amount, string orderId)
        {
            if (card == null || !Withdrawals.TryGetValue(card + "/" + orderId, out var withdrawn) || amount <= 0 || amount > withdrawn)
                return Fail("No such purchase on the gift card");
            Withdrawals[card + "/" + orderId] = withdrawn - amount;
            GiftCards[card] += amount;
            return Ok(new JObject { ["RemainingBalance"] = GiftCards[card] });
        }

        /// <summary>Records a sale once: spends the points reservations it names and earns a point per whole unit paid otherwise.</summary>
        private (int, string) PostTransaction(JObject sale)
        {
            if (!Locations.ContainsKey((string)sale["LocationID"] ?? ""))
                return Fail("Unknown location");
            if (Transactions.Any(t => (string)t["OrderID"] == (string)sale["OrderID"]))
                return Fail("Transaction already posted");
            var codes = (sale["PaymentItems"] ?? new JArray()).Select(p => (long?)p["PointsReservationCode"]).Where(c => c != null).Select(c => c.Value).ToList();
            if (codes.Any(c => !Reservations.TryGetValue(c, out var r) || r.State != "held"))
                return Fail("Unknown reservation code");
            codes.ForEach(c => Reservations[c].State = "spent");
            var contact = FindContact((string)sale["CtcID"]);
            if (contact != null && (bool?)sale["EarnPoints"] == true)
                contact.Points += Math.Floor(((decimal?)sale["TotalAmount"] ?? 0m) - codes.Sum(c => Reservations[c].Points * PointValue));
            Transactions.Add(sale);
            return Ok(new JObject());
        }
    }
}
