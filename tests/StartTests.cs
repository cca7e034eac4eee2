/*
 * Checks what the plug-in does when the host starts it. On the main terminal it registers one
 * payment processor, logs the bound payment type and QR settings, starts the check timer and sends
 * a notification; disposing it removes the processor and the bill subscription. Without a bound
 * payment type it asks for shutdown. On another terminal it registers no processor and starts no
 * timer.
 */
using System.Linq;
using Get.Plugin.RCPay.Properties;
using Resto.Front.Api;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void MainTerminalRegistersPaymentSystemStartsTimerAndDisposes() => Isolated(() =>
        {
            var host = NewHost().Start();
            Assert.Equal("SPB RCPay", host.Front.Processors.Single().PaymentSystemKey);
            Assert.True(host.Seen("INFO: Used payment type: \"СБП RCPay\""));
            Assert.True(host.Seen("qrSize = small  |  qrCorrection = medium"));
            Assert.True(host.Seen("Check transactions timer started"));
            Assert.True(host.Seen("notification: RCPay плагин запущен!"));
            // Once disposed, the front holds no processor, and bill printing for this front asks
            // nothing.
            host.Dispose();
            Assert.Empty(host.Front.Processors);
            Assert.Empty(host.Front.BillChequePrinting.Ask(host.Front.Id));
        });

        [Fact]
        public void QrSettingsOutsideTheirListsKeepDefaults() => Isolated(() =>
        {
            // "huge" is not an allowed size, so the size stays small. " High " is expected to be
            // read as high, which the log then shows.
            Settings.Default["QrSize"] = "huge";
            Settings.Default["QrCorrection"] = " High ";
            var host = NewHost().Start();
            Assert.True(host.Seen("INFO: Set to default, size can be one of"));
            Assert.True(host.Seen("qrSize = small  |  qrCorrection = high"));
        });

        [Fact]
        public void WithoutBoundPaymentTypeShutdownIsRequested() => Isolated(() =>
        {
            var host = NewHost();
            // The payment type is removed before Start, so the plug-in finds none to bind.
            host.Front.PaymentTypes.Remove(host.RCPayType);
            host.Start();
            Assert.True(host.Seen("error: Необходимо настроить внешний тип оплаты с типом \"SPB RCPay API\""));
            Assert.Equal("Plugin is not configured.", PluginContext.ShutdownReason);
            Assert.False(host.Seen("timer started"));
        });

        [Fact]
        public void OtherTerminalRegistersNoPaymentSystemAndStartsNoTimer() => Isolated(() =>
        {
            var host = NewHost();
            // Set before Start, which is where the terminal's role is read.
            host.Front.IsMainTerminal = false;
            host.Start();
            Assert.Empty(host.Front.Processors);
            Assert.False(host.Seen("timer started"));
            Assert.True(host.Seen("notification: RCPay плагин запущен!"));
        });
    }
}
