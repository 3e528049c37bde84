/*
 * Registers a bonus payment type with the host under the ProcessorNames.BonusProcessor key and the
 * display name ZenreZaBonus; all other behaviour comes from ZenreZaPaymentProcessor.
 */
namespace Resto.Front.Api.RenvoLor
{
    public sealed class ZenreZaPaymentProcessorBonus : ZenreZaPaymentProcessor
    {
        private const string paymentSystemKey = ProcessorNames.BonusProcessor;
        private const string paymentSystemName = "ZenreZaBonus";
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
