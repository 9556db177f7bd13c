// Example: plays the host for one part. Sets the part's settings, constructs its plug-in through the stand-in,
// then reads one cashier action a line from standard input and prints what the host shows.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.StandIn;

namespace Host
{
    public static class Program
    {
        private static readonly Dictionary<string, string> Parts = new Dictionary<string, string>
        {
            { "001", "Resto.Front.Api.MindBoxPlugin" },
            { "002", "Resto.Front.Api.LanleRa" },
            { "004", "Resto.Front.Api.GazeWalletPlugin" },
            { "005", "Resto.Front.Api.ElveZo" },
            { "006", "Resto.Front.Api.VelreNex" },
            { "007", "Resto.Front.Api.GarvaVex" },
        };

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Parts.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: Host.exe PART [setting=value ...]   PART: " + string.Join(", ", Parts.Keys));
                Console.Error.WriteLine("actions (one a line): product NAME PRICE [GROUP] | modifier PRODUCT NAME PRICE | paytype NAME [SYSTEM KEY] | discounttype NAME [PERCENT]"
                    + " | client NAME [PHONE] [CARD] | pin PIN | answer TEXT | order [TABLE] [GUESTS] | delivery PHONE | select NUMBER | item PRODUCT [AMOUNT] [MODIFIER...]"
                    + " | button CAPTION | screen order|payment|NAME | payscreen | pay TYPE SUM | bill | service | cheque | close | storn | split | delete | sessionclose"
                    + " | card TRACK2 | cardbutton NUMBER (005) | external SERVICE OPERATION REQUEST | buttons | show");
                return 2;
            }
            var assembly = Assembly.Load(Parts[args[0]]);
            var settings = (SettingsBase)assembly.GetType(Parts[args[0]] + ".Properties.Settings")
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            foreach (var pair in args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)))
                settings[pair[0]] = TypeDescriptor.GetConverter(settings.Properties[pair[0]].PropertyType).ConvertFromInvariantString(pair[1]);

            using (var host = new StandInHost(Path.Combine(Path.GetTempPath(), "standin-" + args[0])))
            {
                host.Shown += Console.WriteLine;
                host.Start(assembly);
                Order order = null;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, 2);
                    try
                    {
                        var rest = words.Length > 1 ? words[1] : "";
                        var a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        switch (words[0])
                        {
                            case "product": host.AddProduct(a[0], decimal.Parse(a[1]), a.Length > 2 ? a[2] : null); break;
                            case "modifier": host.AddModifier(a[0], a[1], decimal.Parse(a[2])); break;
                            case "paytype": host.AddPaymentType(a[0], a.Length > 1 ? rest.Substring(rest.IndexOf(a[0]) + a[0].Length).Trim() : null); break;
                            case "discounttype": host.AddDiscountType(a[0], a.Length > 1 ? decimal.Parse(a[1]) : 0); break;
                            case "client": host.AddClient(a[0], a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : null); break;
                            case "pin": host.Pin = rest; break;
                            case "answer": host.Answer(rest); break;
                            case "order": order = host.CreateOrder(a.Length > 0 ? int.Parse(a[0]) : 1, a.Length > 1 ? int.Parse(a[1]) : 1); break;
                            case "delivery": order = host.CreateDeliveryOrder(rest); break;
                            case "select": order = host.FindOrder(int.Parse(rest)); break;
                            case "item": host.AddItem(order, a[0], a.Length > 1 ? decimal.Parse(a[1]) : 1, a.Skip(2).ToArray()); break;
                            case "button": host.PressButton(rest, order); break;
                            case "screen": host.ChangeScreen(rest, order); break;
                            case "payscreen": host.NavigateToPayment(order); break;
                            case "pay": host.AddPayment(order, a[0], decimal.Parse(a[1])); break;
                            case "bill": host.PrintBill(order); break;
                            case "service": host.PrintServiceCheque(order); break;
                            case "cheque": host.PrintCashCheque(order); break;
                            case "close": host.CloseOrder(order); break;
                            case "storn": host.StornOrder(order); break;
                            case "split": host.SplitOrder(order); break;
                            case "delete": host.DeleteOrder(order); break;
                            case "sessionclose": host.CloseCafeSession(); break;
                            case "card": host.SwipeCard(order, rest); break;
                            case "external": Console.WriteLine(host.CallExternalOperation(a[0], a[1], a.Length > 2 ? rest.Split(new[] { ' ' }, 3)[2] : "")); break;
                            case "cardbutton": Console.WriteLine(Resto.Front.Api.ElveZo.CardClient.LoadCard(order.Id, rest) == null ? "card not found" : "card loaded"); break;
                            case "buttons": Console.WriteLine(string.Join(Environment.NewLine, host.ButtonCaptions)); break;
                            case "show": Console.WriteLine(order == null ? "no order" : "order " + order.Number + " " + order.Id + " " + order.Status + " full " + order.FullSum + " result " + order.ResultSum
                                + " payments: " + string.Join(", ", order.PaymentList.Select(p => p.Type.Name + " " + p.Sum))
                                + " discounts: " + string.Join(", ", order.DiscountList.Select(d => d.DiscountType.Name + " " + d.DiscountSum))); break;
                            default:
                                Console.WriteLine("unknown action: " + words[0]);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
