/*
 * Tests the deposit payment while the loyalty server is unreachable, with the card taken from
 * SCReader and its 48-byte record in sector 24 used in place of the server's answer. Each test
 * points Settings.Path at a port where nothing listens, turns off the native reader and puts the
 * card on the reader; Dispose restores both settings. A payment runs as CollectData, which works
 * out the ticket from the card record, then Pay, which stores the sale for resending and writes a
 * lowered record back to the card. ProcessOffline later resends stored sales once a server
 * answers.
 */
using System;
using System.Linq;
using System.Threading;
using LibSmartCard;
using Resto.Front.Api.RenvoLor;
using Resto.Front.Api.RenvoLor.Properties;
using Resto.Front.Api.RenvoLor.Storage;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.Host;
using Xunit;

namespace RenvoLor.Tests
{
    /// <summary>
    /// The deposit payment while the loyalty server is unreachable: the card comes from the reader
    /// and its record in sector 24 stands in for the server.
    /// </summary>
    public class OfflinePaymentTests : IDisposable
    {
        /// <summary>
        /// Captured before any test shortens it, so Dispose restores the original.
        /// </summary>
        private static readonly int CardTimeout = Settings.Default.CardTimeout;
        /// <summary>
        /// Fixed so a test can tell that Pay leaves the points timestamp as it was.
        /// </summary>
        private static readonly DateTime Changed = new DateTime(2026, 1, 2, 3, 4, 5);
        /// <summary>
        /// The UID whose hex, "04A1B2C3", the plug-in uses as the card number.
        /// </summary>
        private readonly SCard card = new SCard(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 });
        private readonly PaymentDataContext context = new PaymentDataContext();
        private readonly ZenreZaPaymentProcessorDeposit deposit = new ZenreZaPaymentProcessorDeposit();
        /// <summary>
        /// Two teas at 100 each, 200 in all; each test gets its own order.
        /// </summary>
        private readonly Order order = Front.NewOrder(new ProductItem(new Product("Чай", new ProductCategory("Напитки")), 2, 100));

        public OfflinePaymentTests()
        {
            Loyalty.Unreachable();
            Settings.Default["UseNativeCardReader"] = false;
            SCReader.Card = card;
        }

        public void Dispose()
        {
            Settings.Default["UseNativeCardReader"] = true;
            Settings.Default["CardTimeout"] = CardTimeout;
            SCReader.Card = null;
        }

        /// <summary>
        /// Balance 300 and a 10% discount: for the 200 order this gives a discount of 20 and a
        /// deposit of 180, leaving 120 on the card.
        /// </summary>
        private static CardData Record(DateTime validUntil) => new CardData
        {
            SchemeVersion = 2,
            CardIssueDate = new DateTime(2025, 3, 1, 10, 0, 0),
            CardValidUntil = validUntil,
            Balance = 300,
            BalanceChangeTimestamp = Changed,
            PointsBalance = 10,
            PointsBalanceChangeTimestamp = Changed,
            CurrentDiscount = 10
        };

        private void Place(CardData record)
        {
            // The reader must be connected before sector 24 can be written.
            card.Connect(SCReader.ReaderName);
            card.Write(24, record.ToByteArray());
        }

        private void Collect()
        {
            // Only the deposit processor's flow is exercised here, so no payment type is looked up
            // and Guid.Empty is passed.
            deposit.CollectData(order.Id, Guid.Empty, null, new ReceiptPrinter(), new ViewManager(), context, new ProgressBar());
        }

        private void Pay()
        {
            // 180 is the deposit the ticket works out for this order.
            deposit.Pay(180, order.Id, Guid.Empty, Guid.NewGuid(), null, null, new ReceiptPrinter(), new ViewManager(), context, new ProgressBar());
        }

        [Fact]
        public void AnOfflineSaleIsStoredForResendingAndTheCardRecordLowered()
        {
            var validUntil = DateTime.Today.AddYears(1);
            Place(Record(validUntil));

            Collect();

            var ticket = context.GetRollbackData<TiketOrder>();
            Assert.Equal("04A1B2C3", ticket.card);
            Assert.Equal(20m, decimal.Parse(ticket.Discount));
            Assert.Equal(180m, decimal.Parse(ticket.Deposit));

            // Pay both stores the sale and lowers the card record.
            Pay();

            var stored = StorageManager.Instance.GetAllBonusItems().Single(i => i.OrderId == order.Id);
            // The stored item carries the request to send later, a SellSimply call.
            Assert.Contains("\"method\":\"SellSimply\"", stored.Card);
            var written = new CardData();
            written.FromByteArray(card.Read(24, 48).Data);
            // The stored balance is 300 less the 180 paid; validity, scheme version and the points
            // timestamp pass through unchanged.
            Assert.Equal(120m, written.Balance);
            Assert.Equal(validUntil, written.CardValidUntil);
            Assert.Equal(2, written.SchemeVersion);
            Assert.Equal(Changed, written.PointsBalanceChangeTimestamp);
        }

        [Fact]
        public void AStoredSaleIsResentOnceTheServerRuns()
        {
            Place(Record(DateTime.Today.AddYears(1)));
            Collect();
            Pay();

            using (var server = new Loyalty())
            {
                server.State.menu[((IOrderProductItem)order.Items[0]).Product.Id.ToString()] = "Чай";
                // After the resend takes 180, 500 leaves the 320 checked below.
                server.Card("04A1B2C3").cash = 500;

                // Called twice, as on two timer ticks, to check that the sale is charged only
                // once.
                Front.Plugin.ProcessOffline();
                Front.Plugin.ProcessOffline();

                Assert.Equal(180m, server.State.sales[order.Id.ToString()].taken);
                Assert.Equal(320m, server.Card("04A1B2C3").cash);
                Assert.True(StorageManager.Instance.TryGetBonusItemById(order.Id).IsProcessed);
            }
        }

        [Fact]
        public void ALoginAnswerWithoutSuccessLeavesTheStoredSaleForTheNextTick()
        {
            Place(Record(DateTime.Today.AddYears(1)));
            Collect();
            Pay();

            // Every request, the login included, gets "{}", an answer with no success field; the
            // using block closes the listener afterwards.
            using (Loyalty.Answering("{}"))
                Front.Plugin.ProcessOffline();

            // The item stays unprocessed, so a later tick will try again.
            Assert.False(StorageManager.Instance.TryGetBonusItemById(order.Id).IsProcessed);
        }

        [Fact]
        public void AReadThatTimedOutLeavesNoReaderDetecting()
        {
            SCReader.Card = null;
            // The card is absent and the timeout short, so Collect gives up waiting.
            Settings.Default["CardTimeout"] = 300;
            Assert.Throws<PaymentActionFailedException>(() => Collect());

            SCReader.Card = card;
            Thread.Sleep(300);

            // The processor's static card stays empty, so nothing is left reading after the wait
            // ended.
            Assert.Equal("", ZenreZaPaymentProcessor.card);
        }

        [Fact]
        public void AnExpiredCardIsRefusedOffline()
        {
            // The card expired yesterday, so it is refused even with money on it.
            Place(Record(DateTime.Today.AddDays(-1)));

            var refusal = Assert.Throws<PaymentActionFailedException>(() => Collect());

            Assert.Contains("Карта не активна", refusal.Message);
        }

        [Fact]
        public void ACardRecordSurvivesItsBytesAndAShortArrayIsRefused()
        {
            var record = Record(new DateTime(2027, 12, 31, 23, 59, 58));
            record.Balance = 16.5m;

            var bytes = record.ToByteArray();
            var read = new CardData();
            read.FromByteArray(bytes);

            // 48 bytes are read back from sector 24; 36 bytes are too few for FromByteArray to
            // rebuild the record.
            Assert.Equal(48, bytes.Length);
            Assert.Equal(record.ToString(), read.ToString());
            Assert.ThrowsAny<Exception>(() => read.FromByteArray(bytes.Take(36).ToArray()));
        }
    }
}
