// Stand-in of the card/loyalty service of part 005 (the plug-in's `callback`): cards in memory, card look-ups, check postings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Xml.Linq;

namespace Services
{
    public class ElveZo : ServiceBase
    {
        public class Card
        {
            public string Number, Holder, Discount;
            public long Summa; // kopecks
            public bool Locked;
        }

        public Dictionary<string, Card> Cards { get; } = new Dictionary<string, Card>();
        public Dictionary<string, XDocument> Checks { get; } = new Dictionary<string, XDocument>();

        public ElveZo(int port) : base(port)
        {
        }

        protected override string ContentType => "application/xml; charset=utf-8";

        protected override (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            Card card;
            switch (method + " " + path.TrimEnd('/'))
            {
                case "POST /cards": // issues a card: CardNumber, Holder, Discount (discount name), Summa (kopecks), Locked (0/1)
                    Cards[form["CardNumber"]] = card = new Card
                    {
                        Number = form["CardNumber"], Holder = form["Holder"], Discount = form["Discount"],
                        Summa = long.Parse(form["Summa"] ?? "0"), Locked = form["Locked"] == "1"
                    };
                    return (200, Answer("0", card));
                case "POST /v1/cardinfo":
                    var number = XDocument.Parse(form["RequestData"]).Root.Attribute("cardCode")?.Value ?? "";
                    return Cards.TryGetValue(number, out card) ? (200, Answer("0", card)) : (200, Answer("1", null));
                case "POST /v1/accumulatereverse":
                    var objectId = form["ObjectID"];
                    if (string.IsNullOrEmpty(objectId) || Checks.ContainsKey(objectId)) return (409, Answer("2", null));
                    var check = XDocument.Parse(form["RequestData"]);
                    card = null;
                    foreach (var info in check.Root.Elements("RKTransactInfoEx"))
                    {
                        if (!Cards.TryGetValue((string)info.Attribute("CardNumber") ?? "", out card)) return (404, Answer("1", null));
                        var summa = long.Parse((string)info.Attribute("Summa"));
                        if ((string)info.Attribute("Kind") == "1")
                        {
                            if (string.IsNullOrEmpty(card.Discount) || card.Discount == "0") return (400, Answer("3", card));
                        }
                        else if (card.Locked || card.Summa + summa < 0) return (400, Answer("3", card));
                        else card.Summa += summa;
                    }
                    Checks[objectId] = check;
                    return (200, Answer("0", card));
            }
            return (404, Answer("404", null));
        }

        private static string Answer(string code, Card card) =>
            new XElement("response", new XElement("status", new XAttribute("code", code)),
                card == null ? null : new XElement("PCard29Info",
                    new XElement("CardNumber", card.Number), new XElement("Holder", card.Holder ?? ""),
                    new XElement("Discount", card.Discount ?? "0"), new XElement("Summa", card.Summa),
                    new XElement("Locked", card.Locked ? "1" : "0"))).ToString();
    }
}
