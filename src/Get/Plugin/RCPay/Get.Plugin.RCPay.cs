using Get.Plugin.RCPay.Models;
using Get.Plugin.RCPay.Models.RCPay;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Get.Plugin.RCPay
{

	///<summary>
	///Provides application with operation for communication with external payment system.
	///</summary>

	public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
	{

		///<summary>
		///Property returns unique payment system key.
		///</summary>
		public string PaymentSystemKey => "SPB RCPay";

		///<summary>
		///Property returns the name of the external payment system.
		///</summary>
		public string PaymentSystemName => "SPB RCPay API";

		/// <summary>
		/// Always allows silent payment. PaySilently itself does nothing.
		/// </summary>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			return true;
		}

		///<summary>
		///Retrieves additional payment data.
		///</summary>
		///<param name="orderId">Order identifier.</param>
		///<param name="paymentTypeId">Payment method identifier.</param>
		///<param name="cashier">Cashier.</param>
		///<param name="printer">Printer manager.</param>
		///<param name="context">Payment data context.</param>
		///<param name="viewManager">View manager</param>
		public void CollectData(Guid orderId, Guid paymentTypeId, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// do nothing
		}

		///<summary>
		///Releases all application resources.
		///</summary>
		public void Dispose()
		{
		}

		///<summary>
		///Cancels a payment operation.
		///</summary>
		///<param name="sum">Amount.</param>
		///<param name="orderId">Order identifier.</param>
		///<param name="paymentTypeId">Payment method identifier.</param>
		///<param name="transactionId">Transaction code.</param>
		///<param name="pointOfSale">Place of sale.</param>
		///<param name="cashier">Cashier.</param>
		///<param name="printer">Printer manager.</param>
		///<param name="context">Payment Data Context.</param>
		///<param name="viewManager">View manager</param>
		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			//Do nothing
		}

		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			//Do nothing
		}

		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			//do nothing
		}

		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Returning false refuses editing of a preliminary payment.
			return false;
		}

		///<summary>
		///Performs a payment operation.
		///</summary>
		///<param name="sum">Amount.</param>
		///<param name="order">Order.</param>
		///<param name="paymentItem">Payment item.</param>
		///<param name="transactionId">Payment transaction identifier.</param>
		///<param name="pointOfSale">Place of sale.</param>
		///<param name="cashier">Cashier.</param>
		///<param name="operationService">Operation service.</param>
		///<param name="printer">Printer manager.</param>
		///<param name="context">Data context.</param>
		///<param name="viewManager">View manager</param>
		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Interactive payment through this processor always throws. Payment is expected to
			// come through the QR on the bill.
			throw new NotImplementedException("Cannot paid by this method");
		}

		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			// do nothing
		}
		
		///<summary>
		///Returns a payment for non-closed order.
		///</summary>
		///<param name="sum">Amount.</param>
		///<param name="orderId">Order identifier.</param>
		///<param name="paymentTypeId">Payment method identifier.</param>
		///<param name="transactionId">Transaction code.</param>
		///<param name="pointOfSale">Place of sale.</param>
		///<param name="cashier">Cashier.</param>
		///<param name="printer">Printer manager.</param>
		///<param name="context">Data context.</param>
		///<param name="viewManager">View manager</param>
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Without an order id there is nothing to record as storned, so staff are only told to
			// refund by hand.
			if (!orderId.HasValue)
			{
				PluginContext.Log.Info("Order without id returned only in IIKO.");
				viewManager.ShowOkPopup("СПБ RCPay", "Необходимо вручную произвести возврат средств в личном кабинете RCPay.");
				return;
			}
			Return(orderId.Value, viewManager);
		}

		///<summary>
		///Returns a payment without order
		///</summary>
		///<param name="sum">Amount.</param>
		///<param name="orderId">Order identifier. May be null.</param>
		///<param name="paymentTypeId">Payment type identifier.</param>
		///<param name="pointOfSale">Point of sale.</param>
		///<param name="cashier">Cashier.</param>
		///<param name="printer">Printer manager.</param>
		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
		{
			if (!orderId.HasValue)
			{
				PluginContext.Log.Info("Order without id returned only in IIKO.");
				viewManager.ShowOkPopup("СПБ RCPay", "Необходимо вручную произвести возврат средств в личном кабинете RCPay.");
				return;
			}
			Return(orderId.Value, viewManager);
		}

		private void Return(Guid orderId, IViewManager viewManager)
        {
			PluginContext.Log.Info("Order returned only in IIKO.");
			viewManager.ShowOkPopup("СПБ RCPay", "Необходимо вручную произвести возврат средств в личном кабинете RCPay.");
			// Records the order so later bill prints refuse to generate a QR for it. The list
			// lives only in memory and is emptied when the cafe session closes.
			RCPayPlugin.StornedOrders.Add(orderId);
		}
	}

	[PluginLicenseModuleId(21016318)]
	public class RCPayPlugin : IFrontPlugin
	{
		/// <summary>
		/// Object that help to connect to api
		/// </summary>
		public static RCPayApiClient RCPayClient = new RCPayApiClient();

		/// <summary>
		/// Is need to remove existed payments from orders when generating QR
		/// </summary>
		public static readonly bool RemovePrepays = Properties.Settings.Default.RemovePrepays;

		/// <summary>
		/// Plugin name
		/// </summary>
		public const string PluginName = "RCPay";

		/// <summary>
		/// QR-code size
		/// </summary>
		private static string _qrSize = "small";

		/// <summary>
		/// QR-code correction
		/// </summary>
		private static string _qrCorrection = "medium";

		/// <summary>
		/// Orders storned after successfully check status
		/// </summary>
		public static List<Guid> StornedOrders = new List<Guid>();

		/// <summary>
		/// Binded RCPay payment type
		/// </summary>
		public static IPaymentType RCPayPaymentType;

		/// <summary>
		/// Subscriptions which controlled events from iiko front
		/// </summary>
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

		/// <summary>
		/// Place at receipt where QR will added
		/// </summary>
		private readonly string _qrLocation = Properties.Settings.Default.QrLocation;

		/// <summary>
		/// True, if it is main terminal
		/// </summary>
		private readonly bool _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;

		/// <summary>
		/// Payment processor for link our payment type with plugin
		/// </summary>
		private PaymentProcessor _paymentProcessor;

		/// <summary>
		/// Var is store that is visible that the order closed and need to reject external payment
		/// </summary>
		private Guid _processingClosedOrderId = Guid.Empty;

		/// <summary>
		/// Constructor
		/// </summary>
		public RCPayPlugin()
		{
			// Every setup failure is logged and swallowed. The plugin then stays loaded with
			// whatever subscriptions were added before the failure.
			try
			{
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

				_subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
				_subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
				if (_isMainTerminal)
				{
					// Only the main terminal watches closed or deleted orders and registers the
					// payment system. Other terminals only add QR codes to bills.
					_subscriptions.Add(PluginContext.Notifications.OrderChanged.Where(e => e.Entity.Status == OrderStatus.CLOSED || e.Entity.Status == OrderStatus.DELETED).Select(x => x.Entity).Subscribe(OrderClosed));

					_paymentProcessor = new PaymentProcessor();
					// The registration handle joins _subscriptions, so Dispose also unregisters
					// the payment system.
					_subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentProcessor, false));
				}

				// Start runs after registration because it looks up the payment types bound to
				// _paymentProcessor.
				Start();
			}
			catch (Exception exc)
			{
				PluginContext.Log.Error($"{exc}");
			}
		}

		/// <summary>
		/// Clear storned orders in cafesession closing
		/// </summary>
		private void CafeSessionClosing((IReceiptPrinter printer, IViewManager viewManager) tuple)
		{
			// Storned orders are remembered for one cafe session only.
			StornedOrders.Clear();
		}

		/// <summary>
		/// Show warning if payments exist, or return addition data for billcheque
		/// </summary>
		/// <param name="orderId">Identifier of Order</param>
		/// <returns>XML data with paymentURL if order is exist and ok, otherwise - null</returns>
		private BillCheque BillChequePrinting(Guid orderId)
		{
			try
			{
				var order = PluginContext.Operations.GetOrderById(orderId);

				// A storned order gets no QR, whatever its payments are now.
				if (StornedOrders.Contains(orderId))
				{
					PluginContext.Operations.AddWarningMessage("Невозможно сгенерировать QR для сторнированного заказа", RCPayPlugin.PluginName);
					PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order was storned earlier");
					return null;
				}

				// A non-deleted payment blocks the QR only if it has a positive sum while
				// RemovePrepays is off, or is processed, external or a prepay.
				foreach (var paym in order.Payments.Where(x => x.Status != PaymentStatus.DELETED))
				{
					if (!RemovePrepays && paym.Sum > 0)
					{
						PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют платежи\nQR-код на оплату не будет сгенерирован", RCPayPlugin.PluginName);	
						PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order has payments and is configured without the ability to delete them");
						return null;
					}

					if (paym.IsProcessedExternally || paym.IsFiscalizedExternally || paym.IsPrepay || paym.Status == PaymentStatus.PROCESSED)
					{
						PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован", RCPayPlugin.PluginName);
						PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Because order has payment \"{paym.Type.Name}\" processed externaly({paym.IsProcessedExternally}), fiscalized extarnaly({paym.IsFiscalizedExternally}), is prepay({paym.IsPrepay})");
						return null;
					}
				}

				// Unless HandleAllOrdersTypes is set, only courier and pickup delivery orders get
				// a QR.
				if (Properties.Settings.Default.HandleAllOrdersTypes || 
					order.OrderType.OrderServiceType == OrderServiceTypes.COURIER_DELIVERY || order.OrderType.OrderServiceType == OrderServiceTypes.DELIVERY_BY_CLIENT)
				{
					try
					{
						PluginContext.Log.Info($"Order №{order.Number} ({order.Id}) in status \"{order.Status}\". Type \"{order.OrderType.Name}\" ({order.OrderType.OrderServiceType})");

						var externalData = OrderExternalDataHelper.GetOrderToCheck(order.Id);
						// With RemovePrepays the QR is for the whole ResultSum. Otherwise existing
						// non-deleted payments are taken off, e.g. ResultSum 1000 with 300 already
						// paid gives 700.
						decimal currentSum = RemovePrepays ? order.ResultSum : order.ResultSum - order.Payments.Where(x => x.Status != PaymentStatus.DELETED).Sum(x => x.Sum);
						string paymentURL = string.Empty;
						PluginContext.Log.Info($"Try generate QR for order #{order.Number}({order.Id}) for the sum {order.ResultSum}");

						// A new QR is requested only when nothing is stored yet or the amount due
						// has changed since the stored one. Reprinting an unchanged bill reuses
						// the cached URL, so the provider is not called again.
						if (externalData == null || currentSum != externalData.OrderResultSum)
						{
							Models.RCPay.DTOs.Data data = RCPayClient.GenerateQrCode(order);
							externalData = new OrderToCheck(order.Id, order.Number, data, currentSum);
							// The stored amount is the one compared above, so it must be the same
							// currentSum the QR was made for, not ResultSum.
							OrderExternalDataHelper.TryAddOrUpdate(order, externalData);
							paymentURL = data.PaymentUrl;
						}
						else
						{
							paymentURL = externalData.PaymentUrl;
						}

						// With an empty URL this returns an empty BillCheque rather than null, so
						// the bill prints without a QR.
						return AddedQrToBillCheque(paymentURL);
					}
					catch (Exception exc)
					{
						PluginContext.Log.Error($"{exc}");
					}
				}
				else
				{
					PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Status \"{order.Status}\", type \"{order.OrderType.Name}\" ({order.OrderType.OrderServiceType})");
				}
			}
			catch (Exception exc)
			{
				PluginContext.Log.Error($"{exc}");
			}

			return null;
		}

		/// <summary>
		/// Create XML data with paymentURL for billcheque
		/// </summary>
		/// <param name="paymentURL"></param>
		/// <returns>XML data with paymentURL if PaymentURL is exist and ok, otherwise - null</returns>
		private BillCheque AddedQrToBillCheque(string paymentURL)
        {
			BillCheque bill = new BillCheque();
			try
			{
				if (!string.IsNullOrEmpty(paymentURL))
				{
					switch (_qrLocation)
					{
						case "BeforeHeader":
							bill.BeforeHeader = CreateXElementQR(paymentURL);
							break;

						case "AfterHeader":
							bill.AfterHeader = CreateXElementQR(paymentURL);
							break;

						case "BeforeFooter":
							bill.BeforeFooter = CreateXElementQR(paymentURL);
							break;

						// Any unrecognised QrLocation value falls through to AfterFooter.
						default:
						case "AfterFooter":
							bill.AfterFooter = CreateXElementQR(paymentURL);
							break;
					}
				}
			}
			catch (Exception exc)
			{
				var warning = "Повторите печать накладной.";
				// Storned orders are recognised by message text, on the exception or its inner
				// exception. Changing that text elsewhere removes the specific warning here.
				if (exc.Message.Contains("Try get QR for storned order")
					|| (exc.InnerException != null && exc.InnerException.Message.Contains("Try get QR for storned order")))
				{
					warning = "Невозможно сгенерировать QR для сторнированного заказа.";
				}

				PluginContext.Operations.AddErrorMessage("Не удалось сгенерировать QR.\n" + warning, "SBPRCPay");
				PluginContext.Log.Error("Exception in generating QR:\n" + (exc.InnerException != null ? exc.InnerException.Message : exc.Message));
				return null;
			}

			return bill;
		}

		/// <summary>
		/// Create XML data
		/// </summary>
		/// <param name="qr"></param>
		/// <returns></returns>
		private static XElement CreateXElementQR(string qr)
		{
			XElement doc = new XElement("doc");
			XElement np = new XElement("np");

			doc.Add(new XElement("center", new XElement("f1", Properties.Settings.Default.QrCaption)));
			// The same np element is added twice. LINQ to XML copies an element that already has a
			// parent, so both separators appear.
			doc.Add(np);
			// Size and correction come from the static fields, which Start sets from settings
			// before any bill is printed.
			doc.Add(new XElement("center", new XElement("qrcode", new XAttribute("size", _qrSize), new XAttribute("correction", _qrCorrection), qr)));
			doc.Add(np);
			return doc;
		}

		/// <summary>
		/// Checked order after 5 sec from closing order and delete external data if it was closed not through RCPay
		/// </summary>
		/// <param name="order">Closed order</param>
		private void OrderClosed(IOrder order)
		{
			// Re-reads the order so the checks below see its current state, not the snapshot from
			// the notification. If the order is gone, nothing is done.
			order = PluginContext.Operations.TryGetOrderById(order.Id);
			if (order == null)
			{
				return;
			}

			// Guards against handling the same order twice while the 5-second wait below is
			// running. Only one id is tracked, so a different order arriving meanwhile replaces
			// it.
			if (_processingClosedOrderId == order.Id)
			{
				return;
			}

			_processingClosedOrderId = order.Id;
			// Blocks the notification thread for 5 seconds, giving the order's final payments time
			// to appear before they are inspected.
			System.Threading.Thread.Sleep(5000);
			try
			{
				// Read again, as payments that appeared during the wait are not in the order read
				// before it.
				order = PluginContext.Operations.GetOrderById(order.Id);
				PluginContext.Log.Info($"Order {order.Number}('{order.Id}') was closed");

				// A positive RCPay payment means the order was settled through RCPay, so its
				// stored payment data is left in place.
				if (order.Payments.Any(x => x.Type.Id == RCPayPaymentType.Id && x.Sum > 0))
				{
					return;
				}

				// Stored data is deleted only if some exists under the plugin key. Orders that
				// never had a QR are skipped.
				if (!string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(order, PluginName)))
				{
					PluginContext.Log.Info("Order closed not through RCPay");
					OrderExternalDataHelper.DeleteOrderInfo(order.Id);
				}
			}
			catch (Exception exc)
			{
				PluginContext.Log.Error($"{exc}");
			}

			// Reset only after the work is done, so a repeated notification for this order during
			// the wait is ignored.
			_processingClosedOrderId = Guid.Empty;
		}

		/// <summary>
		/// Start plugin
		/// </summary>
		private void Start()
		{
			try
			{
				PluginContext.Log.Info($"======= Is {(_isMainTerminal ? "" : "NOT ")}Main Terminal =======");

				var orders = PluginContext.Operations.GetOrders(false, false);
				string msg = "Open orders:";
				int count = 0;
				if (orders != null && orders.Count() > 0)
				{
					foreach (var order in orders)
                    {
						try
						{
							count++;
							string type = order is IDeliveryOrder ? "Delivery order" : "Table order";
							string info = order is IDeliveryOrder ? "(" + (order as IDeliveryOrder).DeliveryId.ToString() + ")" : "";
							msg += $"\n{count}.{type}#{order?.Number} ({order?.Id}){info} - status \"{order.Status}\", type \"{order.OrderType?.Name}\" ({order.OrderType?.OrderServiceType})";
						}
						catch (Exception exc)
						{
							PluginContext.Log.Error($"{exc}");
						}
					}

					PluginContext.Log.Info(msg);
				}
                else
                {
					PluginContext.Log.Info("Cannot find open orders.");
				}

				PluginContext.Log.Info("Setting QR size and correction...");
				try
				{
					// The setting is trimmed and lower-cased before matching. A value not in the
					// list, or an empty one, keeps the default "small".
					var size = new List<string> { "tiny", "small", "normal", "large", "extralarge" }.FirstOrDefault(x => x == Properties.Settings.Default.QrSize.Trim().ToLower());
					if (string.IsNullOrEmpty(size))
                    {
						PluginContext.Log.Info("Set to default, size can be one of the following: \"tiny\", \"small\", \"normal\", \"large\", \"extra large\".");
                    }
                    else
                    {
						_qrSize = size;
                    }
				}
				catch (Exception exc)
                {
					PluginContext.Log.Warn($"{exc}");
                }

				try
				{
					// Same rule as for size. An unknown value keeps the default "medium".
					var correction = new List<string> { "low", "medium", "high", "ultra" }.FirstOrDefault(x => x == Properties.Settings.Default.QrCorrection.Trim().ToLower());
					if (string.IsNullOrEmpty(correction))
					{
						PluginContext.Log.Info("Set to default, correction can be one of the following: \"low\", \"medium\", \"high\", \"ultra\".");
					}
					else
					{
						_qrCorrection = correction;
					}
				}
				catch (Exception exc)
				{
					PluginContext.Log.Warn($"{exc}");
				}

				PluginContext.Log.Info("qrSize = " + _qrSize + "  |  qrCorrection = " + _qrCorrection);

				if (_isMainTerminal)
				{
					try
					{
						// The first active payment type bound to this processor is used. With
						// none, the plugin shuts itself down.
						RCPayPaymentType = PluginContext.Operations.GetActivePaymentTypes(_paymentProcessor).FirstOrDefault();
						if (RCPayPaymentType == null)
						{
							PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"" + _paymentProcessor.PaymentSystemName + "\"");
							PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", RCPayPlugin.PluginName);
							PluginContext.Shutdown("Plugin is not configured.");
							return;
						}
					}
					catch (Exception)
					{
						PluginContext.Log.Error("Cannot find payment type with type \"" + _paymentProcessor.PaymentSystemName + "\"");
						PluginContext.Operations.AddErrorMessage("Не найдень внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", RCPayPlugin.PluginName);
						PluginContext.Shutdown("Plugin is not configured.");
						return;
					}

					PluginContext.Log.Info("Used payment type: \"" + RCPayPaymentType.Name + "\"");

					// The invoice status timer runs only on the main terminal, where the payment
					// type is known.
					CheckInvoicesStatusTimer.StartTimer();
				}

				PluginContext.Operations.AddNotificationMessage("RCPay плагин запущен!", RCPayPlugin.PluginName);
			}
			catch (Exception exc)
			{
				PluginContext.Log.Error($"{exc}");
			}
		}

		/// <summary>
		/// Log exception
		/// </summary>
		/// <param name="sender">Object which had interacted with task scheduler</param>
		/// <param name="e">An exception from TaskScheduler</param>
		private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
		{
			PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
			e.Exception.Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
			e.Exception.Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
			e.Exception.Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
			e.Exception.Data.Add("ExceptionType", "TaskScheduler_UnobservedTaskException");
		}

		/// <summary>
		/// Log exception
		/// </summary>
		/// <param name="sender">Object which had interacted with app domain</param>
		/// <param name="e">An unhandled exception from app domain</param>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
			((Exception)e.ExceptionObject).Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
			((Exception)e.ExceptionObject).Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
			((Exception)e.ExceptionObject).Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
			((Exception)e.ExceptionObject).Data.Add("ExceptionType", "CurrentDomain_UnhandledException");
		}

		/// <summary>
		/// Dispose 
		/// </summary>
		public void Dispose()
		{
			// Disposing every subscription stops the notifications and releases the payment system
			// registration.
			foreach (var subscription in _subscriptions)
			{
				subscription.Dispose();
			}
		}
	}
}
