using System.Linq;
using Get.Plugin.RCPay.Models.RCPay.DTOs;
using Get.Plugin.RCPay.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class BillTests
    {
        [Fact]
        public void DeliveryBillCarriesQrOfStoredInvoiceReusedUntilSumChanges() => Isolated(() =>
        {
            // The QR is searched for in BeforeHeader below, so the setting must name that section.
            Settings.Default["QrLocation"] = "BeforeHeader";
            var host = NewHost().Start();
            host.Do("order courier pizza 500 2");
            host.Do("order pickup tea 50 2");
            // Only order 1's bill is printed here, and the stub numbers invoices by count + 1, so
            // this makes invoice "1".
            var bill = host.Front.PrintBill(host.Front.OrderByNumber(1).Id);
            var invoice = host.RCPay.Invoices["1"];
            var qr = bill.BeforeHeader.Descendants("qrcode").Single();
            Assert.Equal((string)invoice["payment_url"], qr.Value);
            Assert.Equal("small", (string)qr.Attribute("size"));
            Assert.Equal("medium", (string)qr.Attribute("correction"));
            Assert.Equal(Settings.Default.QrCaption, bill.BeforeHeader.Descendants("f1").Single().Value);
            // The line price is the line sum, 500 × 2 = 1000, while meta keeps the unit price 500
            // with the sku and the name.
            Assert.True(JToken.DeepEquals(JObject.Parse("{quantity: 2.0, price: 1000.0, meta: {custom_sku: 'sku-pizza', name: 'pizza', price: 500.0}}"), invoice["lines"].Single()));
            // The same URL is stored on order 1 as external data under the plug-in's name, in the
            // PaymentUrl field.
            Assert.Equal(qr.Value, (string)JObject.Parse(host.Invoice(1))["PaymentUrl"]);

            // A payment marked DELETED does not count toward the order. The reprint reuses the
            // stored invoice, and the stub still holds only one.
            host.Front.Change(host.Front.OrderByNumber(1).Id, o => o.Payments = new[] { new PaymentItem(host.Cash, 100) { Status = PaymentStatus.DELETED } });
            Assert.Equal(qr.Value, host.Qr(1));
            Assert.Single(host.RCPay.Invoices);
            // One item at 500 replaces two at 500, so the sum changes and the reprint makes
            // invoice 2.
            host.Front.Change(host.Front.OrderByNumber(1).Id, o => o.Items = new[] { new ProductItem { Product = new Product(), Price = 500, Amount = 1 } });
            var newSum = host.Qr(1);
            Assert.Equal((string)host.RCPay.Invoices["2"]["payment_url"], newSum);
            // Invoice numbers run across orders: order 2's first bill makes invoice 3.
            var pickup = host.Qr(2);
            Assert.Equal((string)host.RCPay.Invoices["3"]["payment_url"], pickup);
        });

        [Fact]
        public void BillPrintsWithoutQrWhenRefused() => Isolated(() =>
        {
            var host = NewHost().Start();
            // The stub refuses this secret with 401. The expected log line joins its message,
            // error and error_description.
            Settings.Default["ClientSecret"] = "wrong";
            host.Do("order courier pizza 500 1");
            Assert.Null(host.Qr(1));
            Assert.True(host.Seen("Generating QR error: Client authentication failed., invalid_client, Client authentication failed"));

            Settings.Default["ClientSecret"] = "secret";
            // With the right secret back, a hall order still gets no QR. The expected warning
            // names its number and its id.
            host.Do("order hall soup 300 1");
            Assert.Null(host.Qr(2));
            Assert.True(host.Seen("WARN: Order #2 (" + host.Front.OrderByNumber(2).Id + ") not cheked. Status"));

            host.Do("order pickup tea 50 1");
            // An order that already has a payment gets no QR.
            host.Do("cash 3 10");
            Assert.Null(host.Qr(3));
            Assert.True(host.Seen("warning: В заказе #3 присутсвуют платежи"));

            // An order with no items reaches the stub, which answers 422 for empty lines. No
            // invoice is stored.
            host.Do("order pickup");
            Assert.Null(host.Qr(4));
            Assert.True(host.Seen("The lines field is required."));
            // None of the refused cases above has left an invoice in the stub.
            Assert.Empty(host.RCPay.Invoices);

            host.Do("order courier pizza 500 1");
            // With its token expired, the first print fails and stores nothing. The next print
            // succeeds and makes the stub's first invoice.
            host.RCPay.ExpireTokens();
            Assert.Null(host.Qr(5));
            Assert.Null(host.Invoice(5));
            var withFreshToken = host.Qr(5);
            Assert.Equal((string)host.RCPay.Invoices["1"]["payment_url"], withFreshToken);
        });

        [Fact]
        public void ItemPriceIsLineSumWithModifiersAndMetaKeepsUnitPrice()
        {
            var item = new Item(new ProductItem
            {
                Product = new Product { Number = "7", Name = "pizza" },
                Price = 100,
                Amount = 2,
                AssignedModifiers = new[] { new ModifierItem { ResultSum = 30 }, new ModifierItem { ResultSum = 20 } }
            });
            // Two at 100 make 200, plus modifier sums of 30 and 20, so the line price is 250. Meta
            // keeps the unit price 100, and the product number becomes custom_sku.
            Assert.Equal(250m, item.Price);
            Assert.Equal(2d, item.Quantity);
            Assert.Equal(100m, item.Meta.Price);
            Assert.Equal("7", item.Meta.CustomSku);
        }
    }
}
