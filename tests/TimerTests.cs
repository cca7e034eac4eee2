using System;
using System.Linq;
using Get.Plugin.RCPay.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class TimerTests
    {
        [Fact]
        public void PaidHallAndPickupOrdersArePaidClosedAndUntracked() => Isolated(() =>
        {
            // Lets the hall order be handled along with the pickup order.
            Settings.Default["HandleAllOrdersTypes"] = true;
            var host = NewHost().Start();
            foreach (var command in new[] { "order hall soup 300 1", "order pickup tea 50 2", "bill 1", "bill 2", "pay 1", "pay 2" })
                host.Do(command);
            foreach (var number in new[] { 1, 2 })
            {
                // An untracked order no longer stores its invoice. Its single payment must be
                // RCPay, processed, and equal to the order sum.
                WaitFor(() => host.Invoice(number) == null, "invoice untracked");
                var order = host.Front.OrderByNumber(number);
                var payment = Assert.Single(order.Payments);
                Assert.Equal(OrderStatus.CLOSED, order.Status);
                Assert.Same(host.RCPayType, payment.Type);
                Assert.Equal(order.ResultSum, payment.Sum);
                Assert.Equal(PaymentStatus.PROCESSED, payment.Status);
            }
            Assert.True(host.Seen("The order was previously closed."));

            host.Do("order hall salad 100 1");
            host.Do("bill 3");
            // Order 3 grows from 100 to 150 after its invoice for 100 was made. The payment covers
            // only 100, so the order stays open.
            host.Front.Change(host.Front.OrderByNumber(3).Id, o => o.Items = new[] { new ProductItem { Product = new Product(), Price = 150, Amount = 1 } });
            host.Do("pay 3");
            WaitFor(() => host.Seen("changed sum to"), "a pass over the underpaid order");
            Assert.Equal(100m, Assert.Single(host.Front.OrderByNumber(3).Payments).Sum);
            // Paying the remaining 50 in cash lets a later pass close the order, keeping the RCPay
            // 100.
            host.Do("cash 3 50");
            WaitFor(() => host.Invoice(3) == null, "payment");
            Assert.Equal(OrderStatus.CLOSED, host.Front.OrderByNumber(3).Status);
            Assert.Contains(host.Front.OrderByNumber(3).Payments, p => p.Type == host.RCPayType && p.Sum == 100m);
        });

        [Fact]
        public void PaidCourierDeliveryIsDeliveredOnceOnTheWayAndClosedThroughTransport() => Isolated(() =>
        {
            Settings.Default["CloseDeliveryOrder"] = true;
            var host = NewHost().Start();
            foreach (var command in new[] { "order courier pizza 500 2", "bill 1", "pay 1" })
                host.Do(command);
            // The payment stays preliminary at 2 × 500 = 1000 while the delivery cannot be set
            // Delivered. The invoice is kept and transport is not called yet.
            WaitFor(() => host.Seen("sum =  order.ResultSum"), "a later pass");
            var payment = Assert.Single(host.Front.OrderByNumber(1).Payments);
            Assert.True(payment.IsPreliminary);
            Assert.Equal(1000m, payment.Sum);
            Assert.True(host.Seen("warning: Не могу перевести заказ №1 в статус \"Доставлен\""));
            Assert.NotNull(host.Invoice(1));
            Assert.False(host.Seen("Closing order by apiTransport."));

            // Changing the items leaves the payment at 1000, even after two more passes.
            host.Front.Change(host.Front.OrderByNumber(1).Id, o => o.Items = new[] { new ProductItem { Product = new Product(), Price = 500, Amount = 1 } });
            WaitFor(() => host.Front.Lines.Count(l => l.Contains("changed sum to")) > 1, "two passes over the changed order");
            Assert.Equal(1000m, Assert.Single(host.Front.OrderByNumber(1).Payments).Sum);

            // Once on its way, the delivery is closed through the stub, which calls CloseDelivery
            // on the front and answers InProgress first, then Success. ActualDeliverTime is then
            // set.
            host.Do("onway 1");
            WaitFor(() => host.Seen("INFO: Closed.") && host.Invoice(1) == null, "closing and untracking");
            var order = (DeliveryOrder)host.Front.OrderByNumber(1);
            Assert.Equal(OrderStatus.CLOSED, order.Status);
            Assert.NotNull(order.ActualDeliverTime);
        });

        [Fact]
        public void WithRemovePrepaysEarlierPaymentsAreReplaced() => Isolated(() =>
        {
            // An earlier 100 in cash is expected to be replaced, so the order closes on a single
            // RCPay payment of the full 300.
            Settings.Default["RemovePrepays"] = true;
            Settings.Default["HandleAllOrdersTypes"] = true;
            var host = NewHost().Start();
            foreach (var command in new[] { "order hall soup 300 1", "cash 1 100", "bill 1", "pay 1" })
                host.Do(command);
            WaitFor(() => host.Front.OrderByNumber(1).Status == OrderStatus.CLOSED, "payment");
            var payment = Assert.Single(host.Front.OrderByNumber(1).Payments);
            Assert.Same(host.RCPayType, payment.Type);
            Assert.Equal(300m, payment.Sum);
        });

        [Fact]
        public void DeclinedInvoiceAndDeletedOrderAreUntracked() => Isolated(() =>
        {
            var host = NewHost().Start();
            // Order 1's invoice is declined, and order 2 is deleted before its invoice is paid.
            // Both are untracked; order 1 stays new and unpaid.
            foreach (var command in new[] { "order courier pizza 500 1", "order pickup tea 50 1", "bill 1", "bill 2", "decline 1", "delete 2", "pay 2" })
                host.Do(command);
            WaitFor(() => host.Invoice(1) == null && host.Invoice(2) == null, "invoices untracked");
            Assert.Equal(OrderStatus.NEW, host.Front.OrderByNumber(1).Status);
            Assert.Empty(host.Front.OrderByNumber(1).Payments);
            Assert.True(host.Seen("The order was previously deleted."));
        });

        [Fact]
        public void LockedOrderIsRetriedUntilTheCashierLeavesIt() => Isolated(() =>
        {
            Settings.Default["HandleAllOrdersTypes"] = true;
            var host = NewHost().Start();
            // While order 1 is locked, each attempt logs the message waited for below.
            foreach (var command in new[] { "order hall soup 300 1", "bill 1", "lock 1", "pay 1" })
                host.Do(command);
            WaitFor(() => host.Front.Lines.Count(l => l.Contains("необходимо выйти из-за заказа №1")) > 1, "a retry");
            // The pass count does not move while the locked order is retried, so retries happen
            // apart from new check passes.
            var passes = host.Front.Lines.Count(l => l.Contains("Trying to check invoces..."));
            WaitFor(() => host.Front.Lines.Count(l => l.Contains("необходимо выйти из-за заказа №1")) > 2, "another retry");
            Assert.Equal(passes, host.Front.Lines.Count(l => l.Contains("Trying to check invoces...")));
            Assert.Empty(host.Front.OrderByNumber(1).Payments);
            // Unlocking lets the next retry pay and close the order.
            host.Do("unlock 1");
            WaitFor(() => host.Front.OrderByNumber(1).Status == OrderStatus.CLOSED, "payment");
            Assert.Contains(host.Front.OrderByNumber(1).Payments, p => p.Type == host.RCPayType && p.Sum == 300m);
        });

        [Fact]
        public void WrongTransportApiKeyFailsTimerStart() => Isolated(() =>
        {
            Settings.Default["CloseDeliveryOrder"] = true;
            var host = NewHost();
            // Changed after NewHost, so the transport stub keeps the key from NewHost and refuses
            // this login. The timer never starts.
            Settings.Default["TransportApiKey"] = "wrong";
            host.Start();
            Assert.True(host.Seen("API login is not authorized."));
            Assert.False(host.Seen("timer started"));
        });

        [Fact]
        public void TransportAnswering401IsNotAskedWithoutEnd() => Isolated(() =>
        {
            Settings.Default["CloseDeliveryOrder"] = true;
            var host = NewHost();
            // Refusing takes over the freed transport URL.
            host.Transport.Dispose();
            using (var transport = new Refusing(Settings.Default.TransportApiUrl))
            {
                host.Start();
                foreach (var command in new[] { "order courier pizza 500 1", "bill 1", "onway 1", "pay 1" })
                    host.Do(command);
                // At first, each call after login gets 401. Then logins are refused as well. The
                // delivery never closes, so its invoice stays.
                WaitFor(() => host.Seen("WARN: {\"errorDescription\":\"Unauthorized.\"}"), "the refusal");
                transport.GivesTokens = false;
                WaitFor(() => host.Seen("API login is not authorized."), "the refused login");
                Assert.NotNull(host.Invoice(1));
            }
        });

        /// <summary>A transport that answers 401 to every request but, while GivesTokens, the token's.</summary>
        private class Refusing : Stubs.StubServer
        {
            public bool GivesTokens = true;

            public Refusing(string url) : base(url) { }

            /// <summary>
            /// A token request gets 200 only while GivesTokens is set. Every other request gets 401
            /// with the errorDescription the test waits for.
            /// </summary>
            protected override (int status, object body) Handle(System.Net.HttpListenerRequest request, string path, string body) =>
                GivesTokens && path == "api/1/access_token" ? (200, new { token = NewToken() }) : (401, (object)new { errorDescription = "Unauthorized." });
        }

        [Fact]
        public void WrongOrganizationLeavesDeliveryOpen() => Isolated(() =>
        {
            Settings.Default["CloseDeliveryOrder"] = true;
            var host = NewHost();
            // This id differs from the one the transport stub was started with. The stub records
            // the close command's error, and the delivery stays Delivered with its invoice.
            Settings.Default["TransportOganisationId"] = Guid.NewGuid();
            host.Start();
            foreach (var command in new[] { "order courier pizza 500 1", "bill 1", "onway 1", "pay 1" })
                host.Do(command);
            WaitFor(() => host.Seen("Cannot close order - Organization"), "the refusal");
            Assert.Equal(DeliveryStatus.Delivered, ((DeliveryOrder)host.Front.OrderByNumber(1)).DeliveryStatus);
            Assert.NotNull(host.Invoice(1));
        });
    }
}
