/*
 * A payment processor variant of ZenreZaPaymentProcessor that changes only its key, taken from
 * ProcessorNames.DepositProcessor, and its name, ZenreZaDeposit.
 */
namespace Resto.Front.Api.RenvoLor
{
    public class ZenreZaPaymentProcessorDeposit : ZenreZaPaymentProcessor
    {
        private const string paymentSystemKey = ProcessorNames.DepositProcessor;
        private const string paymentSystemName = "ZenreZaDeposit";

        public override string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public override string PaymentSystemName
        {
            get { return paymentSystemName; }
        }
    }
}
