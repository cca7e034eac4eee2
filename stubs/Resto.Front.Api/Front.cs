// Stand-in for the front program itself, which is not rebuilt: a plain in-memory front behind
// PluginContext. It keeps orders (items, sums, payments, statuses, external data), payment types,
// users found by PIN and the host's notifications. Host messages and popups go to standard output
// and the plug-in's log to standard error, one line each ("kind: text"); every line is also kept
// in Lines. An order is never changed in place: each change stores a new copy of it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class Front : IOperationService, INotificationService, ILog, IViewManager, IHostTerminalSettings, IRestaurant, ITerminalsGroup
    {
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly HashSet<Guid> _locked = new HashSet<Guid>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly EventLoopScheduler _notificationThread = new EventLoopScheduler();

        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>();
        public readonly List<User> Users = new List<User>();
        public readonly List<IPaymentProcessor> Processors = new List<IPaymentProcessor>();
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public bool IsMainTerminal { get; set; } = true;
        public string CompanyName => "In-memory front";
        public string Name => "Terminals";
        public Guid Id { get; } = Guid.NewGuid();

        public RequestNotification<Guid, BillCheque> BillChequePrinting { get; } = new RequestNotification<Guid, BillCheque>();
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => _cafeSessionClosing;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        /// <summary>Puts this front behind PluginContext.</summary>
        public Front Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            return this;
        }

        #region The host's side

        public T AddOrder<T>(T order) where T : Order
        {
            lock (_orders)
            {
                order.Number = _orders.Count + 1;
                _orders.Add(order.Id, order);
            }
            return order;
        }

        public Order OrderByNumber(int number) => All().First(o => o.Number == number);

        /// <summary>The cashier opens the order in an edit session of the terminal, or leaves it.</summary>
        public void Lock(Guid orderId, bool locked)
        {
            lock (_orders)
            {
                if (locked) _locked.Add(orderId); else _locked.Remove(orderId);
            }
        }

        /// <summary>Applies a change to a new copy of the order; a status change raises OrderChanged on the notification thread.</summary>
        public void Change(Guid orderId, Action<Order> change)
        {
            Order old, now;
            lock (_orders)
            {
                if (_locked.Contains(orderId))
                    throw new InvalidOperationException("One or more objects used in edit session are already in use");
                old = _orders[orderId];
                now = old.Copy();
                change(now);
                _orders[orderId] = now;
            }
            if (now.Status != old.Status)
                _notificationThread.Schedule(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(now)));
        }

        /// <summary>The cloud's command to close a delivered delivery.</summary>
        public void CloseDelivery(Guid deliveryId)
        {
            var order = All().OfType<DeliveryOrder>().FirstOrDefault(d => d.DeliveryId == deliveryId)
                ?? throw new InvalidOperationException($"Delivery {deliveryId} is not found");
            if (order.DeliveryStatus != DeliveryStatus.Delivered)
                throw new InvalidOperationException($"Delivery {deliveryId} is not delivered yet");
            PayOrder(null, order, null);
        }

        /// <summary>The host prints a bill: the first addition a subscriber returns.</summary>
        public BillCheque PrintBill(Guid orderId) => BillChequePrinting.Ask(orderId).FirstOrDefault(b => b != null);

        /// <summary>
        /// The printer is always null in this stub, whereas the real front passes its receipt
        /// printer to session-closing handlers.
        /// </summary>
        public void CloseCafeSession() => _cafeSessionClosing.OnNext((null, this));

        private List<Order> All()
        {
            lock (_orders) return _orders.Values.OrderBy(o => o.Number).ToList();
        }

        private void Write(string kind, string text, bool log = false)
        {
            var line = kind + ": " + text.Replace("\r", "").Replace("\n", " | ");
            Lines.Enqueue(line);
            (log ? Console.Error : Console.Out).WriteLine(line);
        }

        #endregion

        #region IOperationService

        public IHostTerminalSettings GetHostTerminalSettings() => this;
        public IRestaurant GetHostRestaurant() => this;
        public ITerminalsGroup GetHostTerminalsGroup() => this;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isDefault)
        {
            Processors.Add(paymentProcessor);
            return Disposable.Create(() => Processors.Remove(paymentProcessor));
        }

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            PaymentTypes.Where(t => t.IsActive && t.PaymentSystemKey == paymentProcessor.PaymentSystemKey).ToList();

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            All().Where(o => (includeDeleted || o.Status != OrderStatus.DELETED) && (includeClosed || o.Status != OrderStatus.CLOSED)).ToList();

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} is not found");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_orders) return _orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)TryGetOrderById(order.Id)).ExternalData.TryGetValue(key, out var value) ? value : null;

        public ICredentials AuthenticateByPin(string pin) =>
            Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("Unknown PIN");

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            // The credentials are not checked in this stub, unlike the real front, which checks
            // the user's rights. Each queued change is applied as its own Change call, so one that
            // throws leaves the earlier ones applied.
            foreach (var (orderId, change) in ((EditSession)editSession).Changes)
                Change(orderId, change);
        }

        public void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Change(order.Id, o => o.Payments = o.Payments.Append(new PaymentItem(paymentType, sum)).ToList());

        public void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials) =>
            Change(order.Id, o => o.Payments = o.Payments.Append(new PaymentItem(paymentType, sum) { IsPreliminary = true }).ToList());

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Change(order.Id, o => o.Payments = o.Payments.Where(p => p != paymentItem).ToList());

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePaymentItem(paymentItem, order, credentials);

        public void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order, ICredentials credentials) => DeletePaymentItem(paymentItem, order, credentials);

        /// <summary>Processes the order's payments and closes it, if they cover its sum.</summary>
        public void PayOrder(ICredentials credentials, IOrder order, object paymentOptions) => Change(order.Id, o =>
        {
            if (o.Status == OrderStatus.CLOSED || o.Status == OrderStatus.DELETED)
                throw new InvalidOperationException($"Order #{o.Number} is {o.Status}");
            if (o.Payments.Sum(p => p.Sum) < o.ResultSum)
                throw new InvalidOperationException($"Order #{o.Number} is not fully paid");
            // Payments are only marked PROCESSED here. This stub calls no registered processor's
            // Pay, unlike the real front, which has external payments processed by their payment
            // system when the order is paid.
            o.Payments = o.Payments.Select(p => ((PaymentItem)p).With(x => x.Status = PaymentStatus.PROCESSED)).ToList();
            o.Status = OrderStatus.CLOSED;
            if (o is DeliveryOrder d)
                d.DeliveryStatus = DeliveryStatus.Closed;
        });

        public void AddNotificationMessage(string message, string source) => Write("notification", message);
        public void AddWarningMessage(string message, string source) => Write("warning", message);
        public void AddErrorMessage(string message, string source) => Write("error", message);
        public void ShowOkPopup(string title, string message) => Write("popup", title + ": " + message);

        #endregion

        #region ILog

        public void Info(string message) => Write("INFO", message, true);
        public void Warn(string message) => Write("WARN", message, true);
        public void Error(string message) => Write("ERROR", message, true);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception, true);

        #endregion
    }

    public class EditSession : IEditSession
    {
        internal readonly List<(Guid orderId, Action<Order> change)> Changes = new List<(Guid, Action<Order>)>();

        private void Add(IOrder order, Action<Order> change) => Changes.Add((order.Id, change));

        public void SetDeliveryDelivered(IDeliveryOrder order) => Add(order, o =>
        {
            var delivery = (DeliveryOrder)o;
            if (delivery.DeliveryStatus != DeliveryStatus.OnWay)
                throw new InvalidOperationException("Can deliver only if delivery is OnWay");
            delivery.DeliveryStatus = DeliveryStatus.Delivered;
        });

        public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order) =>
            Add(order, o => ((DeliveryOrder)o).ActualDeliverTime = actualDeliverTime);

        public void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order) =>
            Add(order, o => o.Payments = o.Payments.Select(p => p == paymentItem ? ((PaymentItem)p).With(x => x.Sum = sum) : p).ToList());

        public void AddOrderExternalData(string key, string value, IOrder order) =>
            Add(order, o => o.ExternalData = new Dictionary<string, string>(o.ExternalData) { [key] = value });

        public void DeleteOrderExternalData(string key, IOrder order) =>
            Add(order, o => o.ExternalData = o.ExternalData.Where(x => x.Key != key).ToDictionary(x => x.Key, x => x.Value));
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public OrderStatus Status { get; set; } = OrderStatus.NEW;
        public IOrderType OrderType { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new IOrderRootItem[0];
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
        public decimal ResultSum => Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));

        internal Order Copy() => (Order)MemberwiseClone();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; } = Guid.NewGuid();
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.New;
        public DateTime? ActualDeliverTime { get; set; }
    }

    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class Product : IProduct
    {
        public string Number { get; set; }
        public string Name { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
        public bool Deleted { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class ModifierItem : IOrderModifierItem
    {
        public decimal ResultSum { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>The key of the external payment system that the type is bound to; null for the front's own types.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; } = PaymentStatus.NOT_PROCESSED;
        public bool IsExternal => ((PaymentType)Type).PaymentSystemKey != null;
        public bool IsPreliminary { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }

        internal PaymentItem With(Action<PaymentItem> change)
        {
            var copy = (PaymentItem)MemberwiseClone();
            change(copy);
            return copy;
        }
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }
}
