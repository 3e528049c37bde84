// Stand-in for the POS front (the host program) behind Resto.Front.Api.V5: a plain in-memory host
// with products, orders, payment types, edit sessions, a console log, buttons, notifications, a
// receipt printer and a view manager answered with what the cashier enters. The front grants no
// licence to any plug-in module: RegisterPaymentSystem always refuses.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5.Host
{
    /// <summary>
    /// FrontHost keeps products, orders, payment types, messages, button captions and cheque
    /// subscribers in public lists that whoever drives the host fills and reads. Each handle
    /// returned by AddButton or SubscribeOnCashChequePrinting removes its entry again when
    /// disposed. An edit session only queues its changes as actions, and SubmitChanges runs them in
    /// the order they were queued, throwing before any of them runs when the credentials are null.
    /// AuthenticateByPin ignores the pin. AddButton keeps only the caption, so its callback is
    /// never run, and the host itself never calls the cheque subscribers. Order.FullSum adds amount
    /// times price over the product items not deleted: two at 1.50 plus a deleted item gives 3.00.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        public void Info(string message)
        {
            Console.WriteLine("INFO  " + message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        public void Warn(string message)
        {
            Console.WriteLine("WARN  " + message);
        }

        public void WarnFormat(string format, params object[] args)
        {
            Warn(string.Format(format, args));
        }

        public void Error(string message)
        {
            Console.WriteLine("ERROR " + message);
        }
    }

    /// <summary>
    /// The front's operations, integration and notification services over in-memory lists.
    /// </summary>
    public sealed class FrontHost : IOperationService, IIntegrationService, INotificationService
    {
        public FrontHost(string dataStoragePath)
        {
            DataStoragePath = dataStoragePath;
        }

        public string DataStoragePath { get; }
        public List<Product> Products { get; } = new List<Product>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<string> Messages { get; } = new List<string>();
        public List<string> Buttons { get; } = new List<string>();
        public List<Func<Guid, CashCheque>> ChequeSubscribers { get; } = new List<Func<Guid, CashCheque>>();

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor)
        {
            throw new LicenseRestrictionException(string.Format(
                "No licence for the plug-in module: payment system '{0}' is not registered.", processor.PaymentSystemKey));
        }

        public void AddNotificationMessage(string message, string title, TimeSpan duration)
        {
            Messages.Add(message);
            Console.WriteLine("NOTE  {0}: {1}", title, message);
        }

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor processor)
        {
            return PaymentTypes.Where(t => t.PaymentSystemKey == processor.PaymentSystemKey).ToList();
        }

        public IReadOnlyList<IProduct> GetAllProducts()
        {
            return Products;
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new InvalidOperationException("No order " + orderId);
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            if (credentials == null)
                throw new InvalidOperationException("Changes need a cashier's credentials");
            foreach (var change in ((EditSession)session).Changes)
                change();
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            return new Credentials();
        }

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback)
        {
            Buttons.Add(caption);
            return new Disposable(() => Buttons.Remove(caption));
        }

        public string GetDataStorageDirectoryPath()
        {
            return DataStoragePath;
        }

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> callback)
        {
            ChequeSubscribers.Add(callback);
            return new Disposable(() => ChequeSubscribers.Remove(callback));
        }

        private sealed class Credentials : ICredentials
        {
        }

        private sealed class Disposable : IDisposable
        {
            private readonly Action dispose;

            public Disposable(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose()
            {
                dispose();
            }
        }
    }

    public sealed class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order)
        {
            var item = new PaymentItem(type, sum);
            Changes.Add(() => ((Order)order).PaymentList.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order)
        {
            var item = (PaymentItem)paymentItem;
            Changes.Add(() =>
            {
                item.Sum = sum;
                item.MinSum = minSum;
                item.MaxSum = maxSum;
            });
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
        {
            Changes.Add(() => ((Order)order).PaymentList.Remove(paymentItem));
        }
    }

    public sealed class ProductCategory : IProductCategory
    {
        public ProductCategory(string name)
        {
            Name = name;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
    }

    public sealed class Product : IProduct
    {
        public Product(string name, ProductCategory category)
        {
            Name = name;
            Category = category;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public bool IsActive { get; set; } = true;
        public IProductCategory Category { get; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(Product product, decimal amount, decimal price)
        {
            Product = product;
            Amount = amount;
            Price = price;
        }

        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price { get; }
        public bool Deleted { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Order(int number, params ProductItem[] items)
        {
            Number = number;
            ItemList.AddRange(items);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public List<IOrderItem> ItemList { get; } = new List<IOrderItem>();
        public List<IPaymentItem> PaymentList { get; } = new List<IPaymentItem>();
        public IReadOnlyList<IOrderItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;

        public decimal FullSum => ItemList.OfType<IOrderProductItem>().Where(i => !i.Deleted).Sum(i => i.Amount * i.Price);
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name, string paymentSystemKey)
        {
            Name = name;
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }

        /// <summary>The key of the external processor that serves this type.</summary>
        public string PaymentSystemKey { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }

        /// <summary>The bounds within which the cashier may change the sum.</summary>
        public decimal MinSum { get; set; }
        public decimal MaxSum { get; set; }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;

        public void SetRollbackData<T>(T data)
        {
            rollbackData = data;
        }

        public T GetRollbackData<T>()
        {
            return rollbackData is T data ? data : default(T);
        }
    }

    /// <summary>Answers the popups with what the cashier enters: set by whoever drives the host.</summary>
    public sealed class ViewManager : IViewManager
    {
        /// <summary>The card track swiped at the card popup; null when the cashier cancels.</summary>
        public string CardTrack { get; set; }
        public bool YesNoAnswer { get; set; }

        public IInputResult ShowInputPopup(string title, InputTypes inputTypes)
        {
            Console.WriteLine("POPUP {0}", title);
            return CardTrack == null ? null : new CardInputResult(CardTrack);
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            Console.WriteLine("POPUP {0}: {1} -> {2}", title, message, YesNoAnswer ? "yes" : "no");
            return YesNoAnswer;
        }

        private sealed class CardInputResult : ICardInputResult
        {
            public CardInputResult(string track)
            {
                FullCardTrack = track;
            }

            public string FullCardTrack { get; }
        }
    }

    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        public List<ReceiptSlip> Printed { get; } = new List<ReceiptSlip>();

        public void Print(ReceiptSlip slip)
        {
            Printed.Add(slip);
            Console.WriteLine("PRINT {0}", slip.Doc);
        }
    }

    public sealed class ProgressBar : IProgressBar
    {
        public void ChangeMessage(string message)
        {
            Console.WriteLine("PROGRESS " + message);
        }
    }
}
