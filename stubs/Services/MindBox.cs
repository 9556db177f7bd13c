// Stand-in of the loyalty CRM web service part 001 calls (operations "Offline.*" and the product import), state in memory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;

namespace Services
{
    public class MindBox : ServiceBase
    {
        public const string BalanceName = "Bonus";
        /// <summary>At most this share of the order (after discounts) can be paid with bonuses.</summary>
        public const decimal MaxBonusShare = 0.5m;
        /// <summary>This share of the money paid is earned as bonuses.</summary>
        public const decimal AccrualShare = 0.05m;

        public class Customer
        {
            public string Id, Phone, Card, FirstName, LastName, BirthDate, Rank = "Базовый";
            public bool Confirmed;
            public decimal Balance;
        }

        public class Purchase
        {
            public string TransactionId, CustomerId, Coupon, Status;
            public decimal Spent, Earned;
            public JObject Response;
        }

        public string SecretKey { get; set; } = "secret";
        public List<Customer> Customers { get; } = new List<Customer>();
        /// <summary>Promo codes and their discount in percent.</summary>
        public Dictionary<string, decimal> Coupons { get; } = new Dictionary<string, decimal>();
        public HashSet<string> UsedCoupons { get; } = new HashSet<string>();
        /// <summary>Orders by their external id.</summary>
        public Dictionary<string, Purchase> Orders { get; } = new Dictionary<string, Purchase>();
        /// <summary>The last SMS code sent to each phone.</summary>
        public Dictionary<string, string> Codes { get; } = new Dictionary<string, string>();
        /// <summary>The code the next SMS carries; a random one when not set.</summary>
        public string NextCode { get; set; }
        /// <summary>Rows of the last product import, header first.</summary>
        public List<string[]> Products { get; } = new List<string[]>();
        /// <summary>While set, every request is answered 503 with an empty body, as a gateway does while the service is down.</summary>
        public bool Unavailable { get; set; }
        private readonly Random random = new Random();

        /// <summary>
        /// The constructor starts the stub with one fixed customer: phone 79990000001, card
        /// 1000001, a confirmed phone and a bonus balance of 1000. It also adds the promo code
        /// PROMO10, worth 10 percent, in place of any stored customers or promotions.
        /// </summary>
        public MindBox(int port) : base(port)
        {
            AddCustomer("79990000001", "1000001", "Иван", "Петров", 1000, true);
            Coupons["PROMO10"] = 10;
        }

        public Customer AddCustomer(string phone, string card, string firstName, string lastName, decimal balance, bool confirmed)
        {
            lock (this)
            {
                var customer = new Customer { Id = (Customers.Count + 1).ToString(), Phone = phone, Card = card, FirstName = firstName, LastName = lastName, Balance = balance, Confirmed = confirmed };
                Customers.Add(customer);
                return customer;
            }
        }

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            if (Unavailable)
                return (503, "");
            var q = HttpUtility.ParseQueryString(query);
            if (headers["Authorization"] != $"Mindbox secretKey=\"{SecretKey}\"")
                return Error(401, "Неверный секретный ключ");
            if (method != "POST" || string.IsNullOrEmpty(q["endpointId"]))
                return Error(400, "Ожидается POST с endpointId");
            if (q["operation"] == "ImportProducts")
                return ImportProducts(q, body);
            var request = JObject.Parse(body);
            var customer = Find(request);
            switch (q["operation"])
            {
                case "Offline.CheckCustomer":
                    if (request["customer"]?["mobilePhone"] != null && Phone((string)request["customer"]["mobilePhone"]).Length != 11)
                        return Ok(new { status = "ValidationError", validationMessages = new[] { new { message = "Некорректный телефон" } } });
                    return Ok(new { status = "Success", customer = CustomerJson(customer, "Found"), balances = Balances(customer) });
                case "Offline.RegisterCustomer":
                    var phone = Phone((string)request["customer"]?["mobilePhone"]);
                    if (string.IsNullOrEmpty(phone))
                        return Ok(new { status = "ValidationError", validationMessages = new[] { new { message = "Некорректный телефон" } } });
                    if (customer != null)
                        return Ok(new { status = "Success", customer = CustomerJson(customer, "AlreadyExists") });
                    customer = AddCustomer(phone, null, null, null, 0, false);
                    SendCode(phone, "confirmation");
                    return Ok(new { status = "Success", customer = CustomerJson(customer, "Created"), balances = Balances(customer) });
                case "Offline.ResendMobilePhoneConfirmationCode":
                case "Offline.SendMobilePhoneAuthorizationCode":
                    if (customer?.Phone != null)
                        SendCode(customer.Phone, q["operation"].Contains("Authorization") ? "authorization" : "confirmation");
                    return Ok(new { status = "Success", customer = CustomerJson(customer, "Found") });
                case "Offline.ConfirmMobilePhone":
                    var confirmed = CheckCode(customer, (string)request["smsConfirmation"]?["code"]);
                    if (confirmed)
                        customer.Confirmed = true;
                    return Ok(new { status = "Success", smsConfirmation = new { processingStatus = confirmed ? "MobilePhoneConfirmed" : "IncorrectConfirmationCode" } });
                case "Offline.CheckMobilePhoneAuthorizationCode":
                    return CheckCode(customer, (string)request["authentificationCode"])
                        ? Ok(new { status = "Success" })
                        : Ok(new { status = "ValidationError", validationMessages = new[] { new { message = "Неверный код авторизации" } } });
                case "Offline.EditCustomer":
                    if (customer == null)
                        return Ok(new { status = "Success", customer = CustomerJson(null, null) });
                    var edit = request["customer"];
                    customer.Phone = (string)edit["mobilePhone"] == "%CLEAR%" ? null : customer.Phone;
                    customer.FirstName = (string)edit["firstName"] ?? customer.FirstName;
                    customer.LastName = (string)edit["lastName"] ?? customer.LastName;
                    customer.BirthDate = (string)edit["birthDate"] ?? customer.BirthDate;
                    return Ok(new { status = "Success", customer = CustomerJson(customer, "Changed") });
                case "Offline.AuthorizedPreorder":
                case "Offline.UnauthorizedPreorder":
                    if (customer == null)
                        return Error(400, "Клиент не найден");
                    return Ok(new { status = "Success", order = Compute(request, customer).order, balances = Balances(customer) });
                case "Offline.AnonymousPreorder":
                    return Ok(new { status = "Success", order = Compute(request, null).order });
                case "Offline.CreateAuthorizedOrder":
                case "Offline.CreateUnauthorizedOrder":
                    if (customer == null)
                        return Error(400, "Клиент не найден");
                    return CreateOrder(request, q["transactionId"], customer);
                case "Offline.CreateAnonymousOrder":
                    return CreateOrder(request, q["transactionId"], null);
                case "Offline.Return":
                case "Offline.ChangeStatus":
                    var id = (string)request["order"]?["ids"]?["externalId"] ?? "";
                    if (!Orders.TryGetValue(id, out var purchase) || purchase.Status == "Returned")
                        return Error(400, $"Покупка {id} не найдена или уже возвращена");
                    var status = q["operation"] == "Offline.Return" ? "braratroReturn" : (string)request["orderLinesStatus"];
                    if (status == "braratroReturn")
                    {
                        var owner = Customers.FirstOrDefault(x => x.Id == purchase.CustomerId);
                        if (owner != null)
                            owner.Balance += purchase.Spent - purchase.Earned;
                        UsedCoupons.Remove(purchase.Coupon ?? "");
                        status = "Returned";
                    }
                    purchase.Status = status;
                    return Ok(new { status = "Success" });
                case "Offline.SaveOfflineOrder":
                    var offlineId = (string)request["order"]?["ids"]?["externalId"];
                    if (string.IsNullOrEmpty(offlineId))
                        return Error(400, "Не указан заказ");
                    if (!Orders.ContainsKey(offlineId))
                    {
                        var earned = Math.Floor(((decimal?)request["order"]["totalPrice"] ?? 0) * AccrualShare);
                        if (customer != null)
                            customer.Balance += earned;
                        Orders[offlineId] = new Purchase { CustomerId = customer?.Id, Earned = earned, Status = "Offline" };
                    }
                    return Ok(new { status = "Success" });
                default:
                    return Error(400, "Неизвестная операция " + q["operation"]);
            }
        }

        /// <summary>
        /// Prices the lines: a usable promo code gives its percent off every line; a known customer may spend
        /// bonuses up to MaxBonusShare of the order and earns AccrualShare of what is left to pay.
        /// </summary>
        private (JObject order, decimal spent, decimal earned, string coupon) Compute(JObject request, Customer customer)
        {
            var code = (string)request["order"]?["coupons"]?.FirstOrDefault()?["ids"]?["code"];
            var couponStatus = code == null ? null : !Coupons.ContainsKey(code) ? "NotFound" : UsedCoupons.Contains(code) ? "Used" : "CanBeUsed";
            decimal total = 0, discount = 0, spent = 0, earned = 0;
            var lines = new JArray();
            foreach (JObject line in (JArray)request["order"]?["lines"] ?? new JArray())
            {
                var sum = (decimal)line["basePricePerItem"] * (decimal)line["quantity"];
                var lineDiscount = couponStatus == "CanBeUsed" ? Math.Round(sum * Coupons[code] / 100, 2) : 0;
                total += sum;
                discount += lineDiscount;
                var result = (JObject)line.DeepClone();
                result["appliedPromotions"] = JArray.FromObject(lineDiscount == 0 ? new object[0] : new object[]
                {
                    new { type = "discount", amount = lineDiscount, promotion = new { type = "mindbox", name = "Промокод " + code, ids = new { externalId = code } } }
                });
                lines.Add(result);
            }
            var order = new JObject { ["lines"] = lines };
            if (customer != null)
            {
                var available = Math.Min(customer.Balance, Math.Floor((total - discount) * MaxBonusShare));
                spent = Math.Min((decimal?)request["order"]["bonusPoints"]?.FirstOrDefault()?["amount"] ?? 0, available);
                earned = Math.Floor((total - discount - spent) * AccrualShare);
                var balanceType = new { ids = new { systemName = BalanceName } };
                order["bonusPointsInfoPerBalanceType"] = JArray.FromObject(new[] { new { balanceType, availableAmountForCurrentOrder = available, spentAmountForCurrentOrder = spent } });
                order["totalBonusPointsInfo"] = JObject.FromObject(new { availableAmountForCurrentOrder = available, spentAmountForCurrentOrder = spent });
                order["bonusPointsChanges"] = JArray.FromObject(new[] { new { balanceType, earnedAmount = earned, spentAmount = spent } });
            }
            if (code != null)
                order["couponsInfo"] = JArray.FromObject(new[] { new { coupon = new { ids = new { code }, status = couponStatus } } });
            order["totalPrice"] = total - discount - spent;
            return (order, spent, earned, couponStatus == "CanBeUsed" ? code : null);
        }

        /// <summary>
        /// Creates the purchase once per order: the same transaction gets the same answer again; a total that
        /// differs from the service's own pricing is refused as "PriceHasBeenChanged".
        /// </summary>
        private (int, string) CreateOrder(JObject request, string transactionId, Customer customer)
        {
            var id = (string)request["order"]?["ids"]?["externalId"];
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(transactionId))
                return Error(400, "Не указан заказ или транзакция");
            if (Orders.TryGetValue(id, out var existing) && existing.Status != "Returned")
                return existing.TransactionId == transactionId ? Ok(existing.Response) : Error(400, $"Заказ {id} уже создан");
            var (order, spent, earned, coupon) = Compute(request, customer);
            var balances = Balances(customer);
            if (Math.Abs(((decimal?)request["order"]["totalPrice"] ?? 0) - (decimal)order["totalPrice"]) > 0.01m)
            {
                order["processingStatus"] = "PriceHasBeenChanged";
                return Ok(new { status = "Success", order, balances });
            }
            order["processingStatus"] = "Processed";
            order["ids"] = new JObject { ["externalId"] = id };
            var response = JObject.FromObject(new { status = "Success", order, balances });
            if (customer != null)
                customer.Balance += earned - spent;
            if (coupon != null)
                UsedCoupons.Add(coupon);
            Orders[id] = new Purchase { TransactionId = transactionId, CustomerId = customer?.Id, Coupon = coupon, Spent = spent, Earned = earned, Status = "Created", Response = response };
            return Ok(response);
        }

        private (int, string) ImportProducts(NameValueCollection q, string body)
        {
            if (string.IsNullOrEmpty(q["externalSystem"]) || string.IsNullOrEmpty(q["transactionId"]))
                return Error(400, "Не указаны externalSystem или transactionId");
            var delimiter = string.IsNullOrEmpty(q["csvColumnDelimiter"]) ? ';' : q["csvColumnDelimiter"][0];
            var qualifier = string.IsNullOrEmpty(q["csvTextQualifier"]) ? (char?)null : q["csvTextQualifier"][0];
            var rows = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => SplitCsv(l, delimiter, qualifier)).ToList();
            if (rows.Count == 0 || rows.Any(r => r.Length != rows[0].Length))
                return Error(400, "Некорректный CSV");
            Products.Clear();
            Products.AddRange(rows);
            return Ok(new { status = "Success", importedCount = rows.Count - 1 });
        }

        private static string[] SplitCsv(string line, char delimiter, char? qualifier)
        {
            var cells = new List<string> { "" };
            var quoted = false;
            foreach (var c in line)
            {
                if (c == qualifier)
                    quoted = !quoted;
                else if (c == delimiter && !quoted)
                    cells.Add("");
                else
                    cells[cells.Count - 1] += c;
            }
            return cells.ToArray();
        }

        private Customer Find(JObject request)
        {
            var customer = request["customer"];
            var id = (string)customer?["ids"]?["mindboxId"];
            var phone = Phone((string)customer?["mobilePhone"]);
            var card = (string)customer?["discountCard"]?["ids"]?["number"];
            return Customers.FirstOrDefault(x => id != null ? x.Id == id : phone != null ? x.Phone == phone : card != null && x.Card == card);
        }

        /// <summary>Phones are kept and looked up in one form: digits only, 7 for a leading 8 or a missing country code.</summary>
        private static string Phone(string phone)
        {
            var digits = phone == null ? null : new string(phone.Where(char.IsDigit).ToArray());
            return digits?.Length == 10 ? "7" + digits : digits?.Length == 11 && digits[0] == '8' ? "7" + digits.Substring(1) : digits;
        }

        private void SendCode(string phone, string kind)
        {
            // No SMS is sent. The code is kept in Codes and written to the console. Setting
            // NextCode fixes the code in advance; otherwise a random four-digit code is used.
            Codes[phone] = NextCode ?? random.Next(1000, 10000).ToString();
            Console.WriteLine($"SMS to +{phone}: {kind} code {Codes[phone]}");
        }

        private bool CheckCode(Customer customer, string code)
        {
            if (customer?.Phone == null || code == null || !Codes.TryGetValue(customer.Phone, out var sent) || sent != code)
                return false;
            Codes.Remove(customer.Phone);
            return true;
        }

        private static object CustomerJson(Customer c, string processingStatus) => c == null ? (object)new { processingStatus = "NotFound" } : new
        {
            processingStatus,
            ids = new { mindboxId = c.Id },
            mobilePhone = c.Phone,
            firstName = c.FirstName,
            lastName = c.LastName,
            birthDate = c.BirthDate,
            isMobilePhoneConfirmed = c.Confirmed,
            discountCards = c.Card == null ? new object[0] : new object[] { new { ids = new { number = c.Card } } },
            customFields = new { rank = c.Rank }
        };

        private static object Balances(Customer c) => c == null ? null : new[] { new { systemName = BalanceName, total = c.Balance, available = c.Balance } };

        private static (int, string) Ok(object answer) => (200, JsonConvert.SerializeObject(answer));

        private static (int, string) Error(int status, string message) => (status, JsonConvert.SerializeObject(new { status = "Error", error = message }));
    }
}
