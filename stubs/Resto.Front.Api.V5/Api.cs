// Stand-in for the POS front's plug-in API (Resto.Front.Api.V5): the types that the plug-in's
// files use, with only the members they call. The front itself is not rebuilt; Host.cs holds a
// plain in-memory host behind these types.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5
{
    /// <summary>
    /// Apart from PluginContext, only the attribute and exception classes hold code: the attribute
    /// keeps its module id and each exception passes its message to Exception. PluginContext's
    /// static properties are the one state shared between host and plug-in. Shutdown stores the
    /// reason in ShutdownReason and then writes it to Log as a warning, so Log must be set before
    /// any Shutdown call, or that call throws a NullReferenceException after the reason is already
    /// stored.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The front's services as a plug-in sees them; the front sets them before it builds the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }

        /// <summary>The reason given by the last Shutdown call; the front clears it to load a plug-in.</summary>
        public static string ShutdownReason { get; set; }

        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log.Warn("Plug-in shut down: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
    }

    public interface IOperationService
    {
        /// <summary>Registers a processor under its licence; the returned handle unregisters it.</summary>
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor);
        void AddNotificationMessage(string message, string title, TimeSpan duration);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor processor);
        IReadOnlyList<IProduct> GetAllProducts();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        ICredentials AuthenticateByPin(string pin);
    }

    /// <summary>Changes to orders, collected and applied together by SubmitChanges.</summary>
    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback);
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        /// <summary>The callback gets the order's id and may return a cheque part to print.</summary>
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> callback);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    /// <summary>What a payment processor keeps between its steps for one payment.</summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }
}

namespace Resto.Front.Api.V5.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.V5.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Data.Cheques
{
    /// <summary>Extra markup that a plug-in adds to a cash cheque.</summary>
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    /// <summary>A slip printed on its own, as markup.</summary>
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal FullSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        bool Deleted { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        IProductCategory Category { get; }
    }

    public interface IProductCategory
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.V5.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.V5.Data.View
{
    public enum InputTypes
    {
        Card
    }

    public interface IInputResult
    {
    }

    public interface ICardInputResult : IInputResult
    {
        string FullCardTrack { get; }
    }
}

namespace Resto.Front.Api.V5.UI
{
    public interface IViewManager
    {
        IInputResult ShowInputPopup(string title, InputTypes inputTypes);
        bool ShowYesNoPopup(string title, string message);
    }

    public interface IProgressBar
    {
        void ChangeMessage(string message);
    }
}
