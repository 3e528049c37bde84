/*
 * Registers a discount payment type with the host under the ProcessorNames.DiscountProcessor key
 * and the display name ZenreZaDiscount; all other behaviour comes from ZenreZaPaymentProcessor.
 */
namespace Resto.Front.Api.RenvoLor
{
    public sealed class ZenreZaPaymentProcessorDiscount : ZenreZaPaymentProcessor
    {
        private const string paymentSystemKey = ProcessorNames.DiscountProcessor;
        private const string paymentSystemName = "ZenreZaDiscount";
        public override string PaymentSystemKey { get { return paymentSystemKey; } }
        public override string PaymentSystemName { get { return paymentSystemName; } }

        public override void CollectData(System.Guid orderId, System.Guid paymentTypeId, Resto.Front.Api.V5.Data.Security.IUser cashier, Resto.Front.Api.V5.IReceiptPrinter printer, Resto.Front.Api.V5.UI.IViewManager viewManager, Resto.Front.Api.V5.IPaymentDataContext context, Resto.Front.Api.V5.UI.IProgressBar progressBar)
        {
            // Adding this type by hand always fails with this exception, whose message points the
            // cashier to the deposit type instead.
            throw new Resto.Front.Api.V5.Exceptions.PaymentActionFailedException("Невозможно добавить тип оплату вручную. Используйте Депозит");
        }
    }
}
