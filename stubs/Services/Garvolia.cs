// Stand-in of the loyalty service behind 002's `server` setting: members, assets, benefits, payments and purchases kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Garvolia : ServiceBase
    {
        /// <summary>Payments above this many hundredths need a verification code sent to the member.</summary>
        public const int VerificationLimit = 3000;

        public string ApiKey { get; set; } = "garvolia-key";
        public List<Member> Members { get; } = new List<Member>();
        /// <summary>Coupon code -> percent off every line.</summary>
        public Dictionary<string, int> Coupons { get; } = new Dictionary<string, int> { ["SAVE10"] = 10 };
        /// <summary>Phone -> last verification code sent.</summary>
        public Dictionary<string, string> VerificationCodes { get; } = new Dictionary<string, string>();

        private readonly Dictionary<string, Payment> payments = new Dictionary<string, Payment>();
        private readonly Dictionary<string, Purchase> purchases = new Dictionary<string, Purchase>();
        private readonly HashSet<string> voided = new HashSet<string>();
        private readonly Random random = new Random();

        public class Member
        {
            public string FirstName, LastName, Phone, MemberId, AppClientId, CustomIdentifier;
            public int Points, Credit, DealPercent = 5;
            public bool PointsForPayment = true;
            public List<Asset> Assets = new List<Asset>();
        }

        public class Asset
        {
            public string Key, Name, Cause, Status = "Active";
            public int Percent;
        }

        private class Payment
        {
            public Member Member;
            public int Amount;
            public bool Points, Cancelled;
        }

        private class Purchase
        {
            public string TransactionId;
            public Member Member;
            public int Accrued;
            public List<Asset> Redeemed;
            public bool Cancelled;
        }

        /// <summary>
        /// The constructor fills the member list with two fixed members. The first, found by phone
        /// 0501234567, pays with 5000 points and holds three assets; the birthday asset carries a
        /// cause, so it is never redeemable. The second pays with a credit of 2000. The stub
        /// therefore starts with this known data in place of any stored member records.
        /// </summary>
        public Garvolia(int port) : base(port)
        {
            Members.Add(new Member
            {
                FirstName = "Anna", LastName = "Smith", Phone = "0501234567", MemberId = "1234567", AppClientId = "4321", CustomIdentifier = "C-100", Points = 5000,
                Assets = { new Asset { Key = "gift_coffee", Name = "Coffee voucher", Percent = 20 }, new Asset { Key = "ps_dessert", Name = "Dessert for points", Percent = 15 }, new Asset { Key = "gift_birthday", Name = "Birthday gift", Percent = 50, Cause = "Valid on the birthday only" } }
            });
            Members.Add(new Member { FirstName = "Ben", LastName = "Jones", Phone = "0509876543", MemberId = "7654321", Credit = 2000, PointsForPayment = false });
        }

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            if (headers["X-Api-Key"] != ApiKey)
                return Error(401, "Unauthorized", "Wrong API key");
            var request = JObject.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            switch (path)
            {
                case "/getMemberDetails": return MemberDetails(request, query);
                case "/advanced/registration/quick": return Register(request);
                case "/payment": return Pay(request);
                case "/getBenefits": return Benefits(request);
                case "/submitPurchase": return Submit(request);
                case "/cancelPurchase": return CancelPurchase(request);
                case "/voidPurchase": return VoidPurchase(request);
                case "/cancelPayment": return CancelPayment(request);
                default: return Error(404, "NotFound", "Unknown path " + path);
            }
        }

        private (int, string) MemberDetails(JObject request, string query)
        {
            var member = Find(request["customer"]);
            if (member == null)
                return Error(404, "MemberNotFound", "Customer not found");
            var activeOnly = query.Contains("returnAssets=active");
            return Ok(new JObject
            {
                ["membership"] = JObject.FromObject(new
                {
                    firstName = member.FirstName, lastName = member.LastName, phoneNumber = member.Phone, status = "Active", tags = new[] { "member" },
                    pointsBalance = new { usedByPayment = member.PointsForPayment, balance = new { monetary = member.Points, nonMonetary = 0 } },
                    creditBalance = new { usedByPayment = !member.PointsForPayment, balance = new { monetary = member.Credit, nonMonetary = 0 } },
                    assets = member.Assets.Where(a => !activeOnly || a.Status == "Active").Select(a => new
                    {
                        key = a.Key, name = a.Name, status = a.Status, redeemable = a.Cause == null && a.Status == "Active",
                        nonRedeemableCause = a.Cause == null ? null : new { code = "NotRedeemable", message = a.Cause }
                    })
                })
            });
        }

        private (int, string) Register(JObject request)
        {
            var customer = request["customer"];
            var phone = (string)customer?["phoneNumber"];
            if (string.IsNullOrEmpty(phone))
                return Error(400, "PhoneRequired", "Phone number is required");
            if (Members.Any(m => m.Phone == phone))
                return Error(409, "MemberExists", "Member already exists");
            Members.Add(new Member { Phone = phone, MemberId = (string)customer["memberId"], AppClientId = (string)customer["appClientId"], CustomIdentifier = (string)customer["customIdentifier"] });
            return Ok(new JObject());
        }

        private (int, string) Pay(JObject request)
        {
            var member = Find(request["customer"]);
            var amount = (int?)request["amount"] ?? 0;
            if (member == null)
                return Error(404, "MemberNotFound", "Customer not found");
            if (amount <= 0)
                return Error(400, "InvalidAmount", "Amount must be positive");
            if (amount > VerificationLimit)
            {
                var code = (string)request["verificationCode"];
                if (string.IsNullOrEmpty(code))
                {
                    VerificationCodes[member.Phone] = random.Next(100000, 1000000).ToString();
                    // The verification code is only written to the console and is not delivered to
                    // the member. The error that follows still tells the caller that a code was
                    // sent.
                    Console.WriteLine($"Verification code for {member.Phone}: {VerificationCodes[member.Phone]}");
                    return Error(403, "VerificationCodeRequired", "A verification code was sent to the member");
                }
                if (!VerificationCodes.TryGetValue(member.Phone, out var sent) || sent != code)
                    return Error(403, "WrongVerificationCode", "Wrong verification code");
                VerificationCodes.Remove(member.Phone);
            }
            var balance = member.PointsForPayment ? member.Points : member.Credit;
            if (amount > balance)
                return Error(400, "InsufficientBalance", "Not enough balance");
            if (member.PointsForPayment) member.Points -= amount; else member.Credit -= amount;
            var confirmation = Guid.NewGuid().ToString();
            payments[confirmation] = new Payment { Member = member, Amount = amount, Points = member.PointsForPayment };
            var type = member.PointsForPayment ? "points" : "credit";
            return Ok(JObject.FromObject(new
            {
                confirmation, type,
                payments = new[] { new { paymentMethod = type, amount = -amount } },
                updatedBalance = new { monetary = balance - amount, nonMonetary = 0 }
            }));
        }

        /// <summary>Deals of the identified member and the redeem assets sent, each a percent of every line's gross amount.</summary>
        private (int, string) Benefits(JObject request)
        {
            var items = (request["purchase"]?["items"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var members = FindAll(request["customers"]);
            var deals = new JArray(members.Take(1).Select(m => new JObject { ["key"] = "member", ["name"] = "Member discount", ["benefits"] = new JArray(Benefit(m.DealPercent, items)) }));
            var assets = new JArray();
            foreach (var sent in request["redeemAssets"] as JArray ?? new JArray())
            {
                var code = (string)sent["code"];
                var key = (string)sent["key"];
                var asset = key == null ? null : members.SelectMany(m => m.Assets).FirstOrDefault(a => a.Key == key);
                var percent = code != null && Coupons.TryGetValue(code, out var p) ? p : asset?.Percent;
                var cause = percent == null ? "Asset not found" : asset?.Cause ?? (asset != null && asset.Status != "Active" ? "Asset already used" : null);
                assets.Add(new JObject
                {
                    ["key"] = key, ["code"] = code, ["name"] = asset?.Name ?? code, ["redeemable"] = cause == null,
                    ["nonRedeemableCause"] = cause == null ? null : new JObject { ["code"] = "NotRedeemable", ["message"] = cause },
                    ["benefits"] = cause == null ? new JArray(Benefit(percent.Value, items)) : new JArray()
                });
            }
            var total = deals.Concat(assets).SelectMany(d => d["benefits"]).Sum(b => (int)b["sum"]);
            total = Math.Min(total, (int?)request["purchase"]?["totalAmount"] ?? 0);
            return Ok(new JObject { ["totalDiscountsSum"] = -total, ["deals"] = deals, ["redeemAssets"] = assets });
        }

        private static JObject Benefit(int percent, List<JObject> items)
        {
            var lines = items.Select(i => new JObject
            {
                ["item"] = i, ["discount"] = (int)i["grossAmount"] * percent / 100, ["discountedQuantity"] = i["quantity"]
            }).ToList();
            return new JObject { ["type"] = "discount", ["sum"] = lines.Sum(l => (int)l["discount"]), ["extendedData"] = new JArray(lines) };
        }

        private (int, string) Submit(JObject request)
        {
            var transactionId = (string)request["purchase"]?["transactionId"];
            if (transactionId == null)
                return Error(400, "PurchaseRequired", "Purchase is required");
            if (purchases.Values.Any(p => p.TransactionId == transactionId && !p.Cancelled))
                return Error(409, "AlreadySubmitted", "Purchase already submitted");
            var member = FindAll(request["customers"]).FirstOrDefault();
            var keys = (request["redeemAssets"] as JArray ?? new JArray()).Select(a => (string)a["key"]).ToList();
            var purchase = new Purchase
            {
                TransactionId = transactionId, Member = member, Accrued = member == null ? 0 : ((int?)request["purchase"]["totalAmount"] ?? 0) / 10,
                Redeemed = member?.Assets.Where(a => keys.Contains(a.Key) && a.Status == "Active").ToList() ?? new List<Asset>()
            };
            if (member != null) member.Points += purchase.Accrued;
            purchase.Redeemed.ForEach(a => a.Status = "Redeemed");
            var confirmation = Guid.NewGuid().ToString();
            purchases[confirmation] = purchase;
            return Ok(new JObject { ["confirmation"] = confirmation, ["purchase"] = request["purchase"] });
        }

        private (int, string) CancelPurchase(JObject request)
        {
            var transactionId = (string)request["purchase"]?["transactionId"];
            var purchase = purchases.TryGetValue((string)request["confirmation"] ?? "", out var p) ? p
                : purchases.Values.FirstOrDefault(x => x.TransactionId == transactionId && !x.Cancelled);
            if (purchase == null)
                return Error(404, "PurchaseNotFound", "Purchase was never submitted");
            if (purchase.Cancelled)
                return Error(409, "AlreadyCancelled", "Purchase already cancelled");
            purchase.Cancelled = true;
            if (purchase.Member != null) purchase.Member.Points -= purchase.Accrued;
            purchase.Redeemed.ForEach(a => a.Status = "Active");
            return Ok(new JObject());
        }

        private (int, string) VoidPurchase(JObject request)
        {
            var transactionId = (string)request["purchase"]?["transactionId"];
            if (transactionId == null)
                return Error(400, "PurchaseRequired", "Purchase is required");
            if (purchases.Values.Any(p => p.TransactionId == transactionId && !p.Cancelled))
                return Error(409, "PurchaseSubmitted", "A submitted purchase is cancelled, not voided");
            if (!voided.Add(transactionId))
                return Error(409, "AlreadyVoided", "Purchase already voided");
            return Ok(new JObject());
        }

        private (int, string) CancelPayment(JObject request)
        {
            if (!payments.TryGetValue((string)request["confirmation"] ?? "", out var payment))
                return Error(404, "PaymentNotFound", "Payment not found");
            if (payment.Cancelled)
                return Error(409, "AlreadyCancelled", "Payment already cancelled");
            payment.Cancelled = true;
            if (payment.Points) payment.Member.Points += payment.Amount; else payment.Member.Credit += payment.Amount;
            return Ok(new JObject());
        }

        private Member Find(JToken customer) => customer == null || customer.Type != JTokenType.Object ? null : Members.FirstOrDefault(m =>
            Same(customer["phoneNumber"], m.Phone) || Same(customer["memberId"], m.MemberId) || Same(customer["appClientId"], m.AppClientId) || Same(customer["customIdentifier"], m.CustomIdentifier));

        private List<Member> FindAll(JToken customers) => (customers as JArray ?? new JArray()).Select(Find).Where(m => m != null).Distinct().ToList();

        private static bool Same(JToken sent, string value) => sent?.Type == JTokenType.String && (string)sent != "" && (string)sent == value;

        private static (int, string) Ok(JObject answer)
        {
            answer["status"] = "ok";
            return (200, answer.ToString());
        }

        private static (int, string) Error(int status, string code, string message) =>
            (status, new JObject { ["status"] = "error", ["errors"] = new JArray(new JObject { ["code"] = code, ["message"] = message }) }.ToString());
    }
}
