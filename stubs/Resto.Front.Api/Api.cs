// Stand-in for the front program's plug-in API (assembly Resto.Front.Api), which is not to be had
// here: only the types and members that the plug-in uses, written from its calls. Front.cs holds the
// plain in-memory front that sits behind PluginContext.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface IReceiptPrinter { }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static string ShutdownReason { get; private set; }

        /// <summary>Records the plug-in's request to be stopped.</summary>
        public static void Shutdown(string reason)
        {
            // This stub only records and prints the reason and leaves the plug-in running, unlike
            // the real front, which unloads the plug-in after this call.
            ShutdownReason = reason;
            Console.WriteLine("shutdown: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }

    /// <summary>A host notification that its subscribers answer, e.g. with additions to a bill.</summary>
    public class RequestNotification<TRequest, TResult>
    {
        private readonly List<Func<TRequest, TResult>> _handlers = new List<Func<TRequest, TResult>>();

        public IDisposable Subscribe(Func<TRequest, TResult> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        public List<TResult> Ask(TRequest request)
        {
            lock (_handlers) return _handlers.ConvertAll(h => h(request));
        }
    }

    public interface INotificationService
    {
        RequestNotification<Guid, BillCheque> BillChequePrinting { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isDefault);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order, ICredentials credentials);
        void PayOrder(ICredentials credentials, IOrder order, object paymentOptions);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>Ordered as a delivery goes: earlier states, on the way, delivered, then closed or cancelled.</summary>
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Closed, Cancelled }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement BeforeHeader { get; set; }
        public XElement AfterHeader { get; set; }
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { NEW, BILL, CLOSED, DELETED, Closed = CLOSED, Deleted = DELETED }

    /// <summary>Delivery is courier delivery.</summary>
    public enum OrderServiceTypes { COMMON, COURIER_DELIVERY, DELIVERY_BY_CLIENT, Delivery = COURIER_DELIVERY }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        Data.Brd.DeliveryStatus DeliveryStatus { get; }
    }

    public interface IProduct
    {
        string Number { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IRestaurant
    {
        string CompanyName { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { NOT_PROCESSED, PROCESSED, DELETED }

    public interface IPaymentDataContext { }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        bool IsPreliminary { get; }
        bool IsPrepay { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order);
        void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order);
        void AddOrderExternalData(string key, string value, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Changes a payment's sum in an edit session of its own.</summary>
        public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = operations.CreateEditSession();
            session.ChangePaymentItemSum(sum, paymentItem, order);
            operations.SubmitChanges(credentials, session);
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}
