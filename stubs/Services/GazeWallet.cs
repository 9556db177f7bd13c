// Stand-in of the wallet service that part 004 calls: clients by card number, bonus and discount
// calculations and payments, menu uploads; all kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class GazeWallet : ServiceBase
    {
        public class Client
        {
            public string number;
            public string type;
            public string name;
            public decimal bonuses;
            public decimal spent;
        }

        // Loyalty levels by the sum of purchases; the percent is the bonus accrual or the discount.
        private static readonly (decimal from, string name, int percent)[] Levels = { (0m, "Базовый", 5), (10000m, "Серебряный", 7), (30000m, "Золотой", 10) };

        public Dictionary<string, Client> Clients { get; } = new Dictionary<string, Client>();
        public List<JObject> Menus { get; } = new List<JObject>();

        public GazeWallet(int port) : base(port)
        {
            foreach (var client in new[]
            {
                new Client { number = "1001", type = "BONUS", name = "Анна", bonuses = 500 },
                new Client { number = "1002", type = "BONUS_DISCOUNT", name = "Борис", bonuses = 300 },
                new Client { number = "1003", type = "DISCOUNT", name = "Вера", spent = 12000 },
            })
                Clients[client.number] = client;
        }

        private static int Level(Client client) => Array.FindLastIndex(Levels, l => client.spent >= l.from);

        private static int ToInt(decimal value) => (int)Math.Round(value);

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            if (method != "POST")
                return (405, "POST only");
            var request = JObject.Parse(body);
            if (path == "/menu")
            {
                Menus.Add(request);
                return (200, JsonConvert.SerializeObject(new { menus = Menus.Count, categories = request.SelectTokens("$..categories[*]").Count(), items = request.SelectTokens("$..items[*]").Count() }));
            }
            if (!Clients.TryGetValue((string)request["card_number"] ?? "", out var client))
                return (404, "Клиент не найден");
            if (path == "/client")
                return (200, JsonConvert.SerializeObject(client));
            var parts = path.Trim('/').Split('/');
            if (parts.Length != 2 || parts[0].ToUpperInvariant() != client.type)
                return (400, $"{path}: не для клиента типа {client.type}");

            // Calculations and payments work on the basket sent, at most the order sum.
            decimal sum = (decimal)request["sum"];
            decimal basket = Math.Min(sum, (request["products"] as JArray)?.Sum(p => (decimal)p["count"] * (decimal)p["unit_cost"]) ?? 0);
            int level = Level(client);
            int percent = Levels[level].percent;
            bool bonus = client.type.StartsWith("BONUS"), discounted = client.type.EndsWith("DISCOUNT");
            decimal discount = discounted ? Math.Round(basket * percent / 100m, 2) : 0;
            decimal max = bonus ? Math.Min(client.bonuses, Math.Floor((basket - discount) / 2)) : 0;
            if (parts[1] == "calc")
                return (200, JsonConvert.SerializeObject(new { max_bonuses_to_spent = max, discount_sum = discount }));
            if (parts[1] != "pay")
                return (404, "unknown operation " + path);

            decimal use = (decimal?)request["bonuses_use"] ?? 0;
            if (use < 0 || use > max)
                return (400, $"Нельзя списать {use} бонусов, доступно {max}");
            decimal total = sum - discount - use;
            decimal added = bonus ? Math.Floor(total * percent / 100m) : 0;
            client.bonuses += added - use;
            client.spent += total;
            int now = Level(client);
            return (200, JsonConvert.SerializeObject(new
            {
                sum = ToInt(sum), bonuses_used = ToInt(use), discount = ToInt(discount), total = ToInt(total), bonuses_added = ToInt(added), bonuses_all = ToInt(client.bonuses),
                current_loyalty_name = Levels[now].name, current_loyalty_level = now + 1, bonus_percent = bonus ? Levels[now].percent : 0,
                discount_percent = discounted ? Levels[now].percent : 0, was_level_up = now > level,
            }));
        }
    }
}
