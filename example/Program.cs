/*
 * Drives the RCPay plug-in from the console against an in-memory front. Host builds the front with
 * one cashier and two payment types, installs it behind PluginContext, and starts the two local
 * servers, all before Start creates the plug-in. Main then passes each input line to Host.Do until
 * end of input or "quit". Each command reads or changes front state the way a cashier, customer,
 * courier or the host would. Disposing the host disposes the plug-in first, then the servers.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Get.Plugin.RCPay;
using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Stubs;

namespace Example
{
    /// <summary>
    /// Does the host program's part and no more: sets up the in-memory front and the stand-in
    /// servers, loads the plug-in as the host does, and sends it the host's events.
    /// </summary>
    public class Host : IDisposable
    {
        public readonly Front Front = new Front();
        public readonly User Cashier;
        public readonly PaymentType Cash = new PaymentType { Name = "Наличные" };
        public readonly PaymentType RCPayType = new PaymentType { Name = "СБП RCPay", PaymentSystemKey = "SPB RCPay" };
        public readonly RCPayServer RCPay;
        public readonly TransportServer Transport;
        public RCPayPlugin Plugin;

        /// <summary>
        /// The main terminal, its user and payment types, and the servers on the ports that the
        /// plug-in's settings name; the servers accept what the example's config names, or else
        /// the plug-in's own settings.
        /// </summary>
        public Host()
        {
            var config = ConfigurationManager.AppSettings;
            // The front knows only this user. The plug-in's helper authenticates with
            // Settings.Default.iikoUserPin, so a UserPin in the config that differs from it makes
            // those AuthenticateByPin calls throw "Unknown PIN".
            Cashier = new User { Name = "Кассир", Pin = config["UserPin"] ?? Settings.Default.iikoUserPin };
            Front.Users.Add(Cashier);
            Front.PaymentTypes.Add(Cash);
            Front.PaymentTypes.Add(RCPayType);
            Front.Install();
            RCPay = new RCPayServer(Settings.Default.BaseUrl, config["ClientId"] ?? Settings.Default.ClientId, config["ClientSecret"] ?? Settings.Default.ClientSecret);
            // Guid.Parse throws on a malformed id. This runs in the constructor, outside Main's
            // try, so a bad id ends the program.
            Transport = new TransportServer(Settings.Default.TransportApiUrl, config["TransportApiKey"] ?? Settings.Default.TransportApiKey,
                Guid.Parse(config["TransportOrganisationId"] ?? Settings.Default.TransportOganisationId.ToString()), Front);
        }

        /// <summary>Loads the plug-in.</summary>
        public Host Start()
        {
            Plugin = new RCPayPlugin();
            return this;
        }

        /// <summary>Runs one command; see the README.</summary>
        public void Do(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            // This runs again on every call and needs words[1]. A missing number is caught by Main
            // as an index error, and a number with no order makes First throw.
            Order order() => Front.OrderByNumber(int.Parse(words[1]));
            switch (words[0])
            {
                case "orders":
                    // Deleted and closed orders are included, so the list shows every order ever
                    // added.
                    foreach (Order o in Front.GetOrders(true, true))
                        Console.WriteLine($"#{o.Number} {o.OrderType.OrderServiceType} {o.Status}{(o is DeliveryOrder d ? " delivery " + d.DeliveryStatus : "")} sum {o.ResultSum}; payments: "
                            + string.Join(", ", o.Payments.Select(p => $"{p.Type.Name} {p.Sum}{(p.IsPreliminary ? " preliminary" : "")} {p.Status}"))
                            + "; invoice: " + (Front.TryGetOrderExternalDataByKey(o, RCPayPlugin.PluginName) ?? "none"));
                    break;
                case "order":
                    var type = words[1] == "courier" ? OrderServiceTypes.COURIER_DELIVERY : words[1] == "pickup" ? OrderServiceTypes.DELIVERY_BY_CLIENT
                        : words[1] == "hall" ? OrderServiceTypes.COMMON : throw new ArgumentException("hall, courier or pickup");
                    // Only "hall" gives a plain Order; courier and pickup give a DeliveryOrder.
                    // AddOrder assigns the number.
                    var created = Front.AddOrder(type == OrderServiceTypes.COMMON ? new Order() : new DeliveryOrder());
                    created.OrderType = new OrderType { Name = words[1], OrderServiceType = type };
                    // Items come from name/price/amount triples after the type, and a trailing
                    // incomplete triple is dropped. Example: "order hall tea 50 2 cake 120 1" has
                    // 8 words, so (8-2)/3 = 2 items, and the sum is 50*2 + 120*1 = 220. These
                    // fields are set on the stored object directly, not through Front.Change, so
                    // no copy is made and no event is raised.
                    created.Items = Enumerable.Range(0, (words.Length - 2) / 3).Select(i => new ProductItem
                    {
                        Product = new Product { Number = "sku-" + words[2 + 3 * i], Name = words[2 + 3 * i] },
                        Price = decimal.Parse(words[3 + 3 * i]),
                        Amount = decimal.Parse(words[4 + 3 * i])
                    }).ToList();
                    Console.WriteLine($"order #{created.Number}: sum {created.ResultSum}");
                    break;
                case "cash":
                    // Cash has no PaymentSystemKey, so this payment is not external.
                    Front.AddPaymentItem(decimal.Parse(words[2]), null, Cash, order(), Cashier);
                    break;
                case "bill":
                    // PrintBill gives null when no subscriber returns an addition; the ?. checks
                    // below cover that case.
                    var bill = Front.PrintBill(order().Id);
                    var parts = new[] { ("BeforeHeader", bill?.BeforeHeader), ("AfterHeader", bill?.AfterHeader), ("BeforeFooter", bill?.BeforeFooter), ("AfterFooter", bill?.AfterFooter) }
                        .Where(p => p.Item2 != null).ToList();
                    Console.WriteLine(parts.Count == 0 ? $"bill #{words[1]}: no QR added" : string.Join("\n", parts.Select(p => $"bill #{words[1]} {p.Item1}: {p.Item2}")));
                    break;
                case "pay":
                case "decline":
                    // The URL comes from the invoice JSON stored in the order's external data. An
                    // order without an invoice makes this line fail, and Main prints the error.
                    var url = (string)JObject.Parse(Front.TryGetOrderExternalDataByKey(order(), RCPayPlugin.PluginName))["PaymentUrl"];
                    // This fetches the page the way the customer's browser would; "?decline" asks
                    // the server to refuse the payment instead.
                    Console.WriteLine("customer: " + new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url + (words[0] == "decline" ? "?decline" : "")));
                    break;
                case "onway":
                    // This throws on a hall order. DeliveryStatus is not Status, so this change
                    // raises no OrderChanged.
                    Front.Change(order().Id, o => ((DeliveryOrder)o).DeliveryStatus = DeliveryStatus.OnWay);
                    break;
                case "lock":
                case "unlock":
                    // While an order is locked, every Front.Change on it throws, including the
                    // plug-in's edit sessions.
                    Front.Lock(order().Id, words[0] == "lock");
                    break;
                case "wait":
                    // This blocks the input loop so that background work can run meanwhile.
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                    break;
                case "close":
                    // This throws if the payments do not cover the sum or the order is already
                    // closed or deleted.
                    Front.PayOrder(Cashier, order(), null);
                    break;
                case "delete":
                    // A status change, so OrderChanged is raised on the notification thread.
                    Front.Change(order().Id, o => o.Status = OrderStatus.DELETED);
                    break;
                case "return":
                    if (words.Length > 1)
                        Front.Processors[0].ReturnPayment(order().Payments.Where(p => p.Type == RCPayType).Sum(p => p.Sum), order().Id, RCPayType.Id, Guid.NewGuid(), null, Cashier, null, Front, null);
                    else
                        Front.Processors[0].ReturnPaymentWithoutOrder(0, null, RCPayType.Id, null, Cashier, null, Front);
                    break;
                case "session":
                    // This raises CafeSessionClosing to the plug-in's subscribers.
                    Front.CloseCafeSession();
                    break;
                default:
                    throw new ArgumentException("unknown command " + words[0]);
            }
        }

        public void Dispose()
        {
            // Plugin is null if Start was never called.
            Plugin?.Dispose();
            RCPay.Dispose();
            Transport.Dispose();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // UTF-8 without a byte-order mark, so the Cyrillic names print and no mark bytes lead
            // the output.
            Console.OutputEncoding = new UTF8Encoding(false);
            using (var host = new Host().Start())
            {
                string line;
                // A null line means end of input; "quit" may have surrounding spaces.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        host.Do(line);
                    }
                    catch (Exception e)
                    {
                        // Only the message is shown, and the loop goes on to the next command.
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
        }
    }
}
