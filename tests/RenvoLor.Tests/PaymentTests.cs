using System;
using System.Globalization;
using Newtonsoft.Json;
using Resto.Front.Api.RenvoLor;
using Resto.Front.Api.RenvoLor.Storage;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.Host;
using Xunit;

namespace RenvoLor.Tests
{
    /// <summary>The deposit payment online, with the loyalty server running, as the front calls it.</summary>
    public class PaymentTests : IDisposable
    {
        /// <summary>
        /// Constructing it also points Settings.Path at this test's server.
        /// </summary>
        private readonly Loyalty server = new Loyalty();
        /// <summary>
        /// The track "T1" is the card number sent to the server.
        /// </summary>
        private readonly ViewManager view = new ViewManager { CardTrack = "T1" };
        private readonly PaymentDataContext context = new PaymentDataContext();
        private readonly ReceiptPrinter printer = new ReceiptPrinter();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly ZenreZaPaymentProcessorDeposit deposit = new ZenreZaPaymentProcessorDeposit();
        private readonly ProductCategory drinks = new ProductCategory("Напитки");
        private readonly ProductCategory soups = new ProductCategory("Супы");
        private readonly Product tea;
        private readonly Product soup;
        private readonly Order order;

        public PaymentTests()
        {
            tea = new Product("Чай", drinks);
            soup = new Product("Суп", soups);
            order = Front.NewOrder(new ProductItem(tea, 2, 50), new ProductItem(soup, 1, 200));
            server.State.menu[tea.Id.ToString()] = tea.Name;
            server.State.menu[soup.Id.ToString()] = soup.Name;
            // Added here, not in data.json, so each test starts from the same balances.
            server.State.cards.Add(new ZenreZaServer.Card { number = "T1", cash = 500, points = 150, discount = 5, customerName = "Тест" });
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The rule's category carries the category's name and its Id as guid, which the server
        /// matches against the guids of the order's items.
        /// </summary>
        private void Rule(bool cash, bool points, ProductCategory category = null, decimal discount = 10)
        {
            category = category ?? drinks;
            server.State.rules.Add(new ZenreZaServer.Rule
            {
                category = new ZenreZaServer.Category { category = category.Name, guid = category.Id.ToString() },
                discount = discount,
                cash = cash,
                points = points
            });
        }

        private TiketOrder Collect()
        {
            deposit.CollectData(order.Id, Front.Type(ProcessorNames.DepositProcessor).Id, null, printer, view, context, progress);
            return context.GetRollbackData<TiketOrder>();
        }

        private void Pay(decimal sum)
        {
            deposit.Pay(sum, order.Id, Front.Type(ProcessorNames.DepositProcessor).Id, Guid.NewGuid(), null, null, printer, view, context, progress);
        }

        private void AddPayment()
        {
            order.PaymentList.Add(new PaymentItem(Front.Type(ProcessorNames.DepositProcessor), 0));
            // The deposit payment must already be in the list; OnPaymentAdded adds the discount
            // and bonus payments to the order.
            deposit.OnPaymentAdded(order, order.PaymentList[0], null, Front.Host, printer, view, context, progress);
        }

        private void Return()
        {
            deposit.ReturnPayment(0, order.Id, Front.Type(ProcessorNames.DepositProcessor).Id, Guid.NewGuid(), null, null, printer, view, context, progress);
        }

        [Fact]
        public void DepositPaymentIsCollectedAddedPaidOnceAndReturnedOnce()
        {
            Rule(cash: false, points: true);

            var ticket = Collect();

            // Tea: 10% by the rule and paid in points; soup: the card's 5%.
            Assert.Equal(20m, decimal.Parse(ticket.Discount));
            // The three parts add up to the order's 300: 20 + 100 + 180.
            Assert.Equal(100m, decimal.Parse(ticket.bonus));
            Assert.Equal(180m, decimal.Parse(ticket.Deposit));
            // Collect shows the card's balance to the cashier.
            Assert.Contains("Остаток по карте: 500р. ", Front.Host.Messages);

            AddPayment();

            // The deposit payment plus the added discount and bonus payments.
            Assert.Equal(3, order.PaymentList.Count);
            Assert.Equal(20m, Front.Payment(order, ProcessorNames.DiscountProcessor).Sum);
            Assert.Equal(100m, Front.Payment(order, ProcessorNames.BonusProcessor).Sum);
            // The deposit is limited to the ticket's 180.
            Assert.Equal(180m, Front.Payment(order, ProcessorNames.DepositProcessor).MaxSum);

            Pay(180);
            // A second Pay must not sell again: one sale stays, with 500 − 180 = 320 cash and 150
            // − 100 = 50 points left.
            Pay(100);

            Assert.Equal(320m, server.Card("T1").cash);
            Assert.Equal(50m, server.Card("T1").points);
            Assert.Single(server.State.sales);
            var stored = StorageManager.Instance.TryGetBonusItemById(order.Id);
            Assert.True(stored.IsProcessed);
            // The stored item's Name holds the server's answer after the sale, with the new cash
            // balance.
            Assert.Equal(320m, decimal.Parse(JsonConvert.DeserializeObject<Response>(stored.Name).result.cash, CultureInfo.InvariantCulture));

            Return();
            // The second return finds nothing left to undo and raises no error; cash and points go
            // back to 500 and 150 only once.
            Return();

            Assert.Equal(500m, server.Card("T1").cash);
            Assert.Equal(150m, server.Card("T1").points);
            Assert.Empty(server.State.sales);
            Assert.Null(StorageManager.Instance.TryGetBonusItemById(order.Id));
        }

        [Fact]
        public void AnOrderPaidWhollyInPointsLeavesANilDeposit()
        {
            // No discount on the card and rules with 0% on both categories, so all 300 goes to
            // points.
            server.Card("T1").discount = 0;
            server.Card("T1").points = 300;
            Rule(cash: false, points: true, drinks, 0);
            Rule(cash: false, points: true, soups, 0);

            Assert.Equal(0m, decimal.Parse(Collect().Deposit));
            AddPayment();

            Assert.Equal(300m, Front.Payment(order, ProcessorNames.BonusProcessor).Sum);
            Assert.Equal(0m, Front.Payment(order, ProcessorNames.DepositProcessor).MaxSum);

            // The points are all taken and the cash left as it was.
            Pay(0);

            Assert.Equal(0m, server.Card("T1").points);
            Assert.Equal(500m, server.Card("T1").cash);
        }

        [Fact]
        public void AddingThePaymentIsRefusedWhenItsTypesCannotBeSet()
        {
            // The empty Deposit means the payment types cannot be set, so adding the payment is
            // refused.
            context.SetRollbackData(new TiketOrder { Discount = "0", bonus = "0", Deposit = "" });

            var refusal = Assert.Throws<PaymentActionFailedException>(() => AddPayment());

            Assert.Equal("Ошибка при добавлении типов оплаты", refusal.Message);
        }

        [Fact]
        public void TheCashChequeOfAnOrderPaidOnlineShowsTheCardsBalance()
        {
            // Without a rule, the 5% card discount is 15, the deposit 285, and 297.5 − 285 leaves
            // 12.5 on the card.
            server.Card("T1").cash = 297.5m;
            Collect();
            Pay(285);

            var cheque = Front.Plugin.PrintCheck(order.Id);

            // The cheque shows that remainder with a comma as the decimal separator.
            Assert.Equal("12,50", (string)cheque.AfterCheque.Element("pair").Attribute("right"));
            // An order with no stored sale gets no cheque.
            Assert.Null(Front.Plugin.PrintCheck(Guid.NewGuid()));
        }

        [Fact]
        public void TheCashierMayPayTheMostInPoints()
        {
            Rule(cash: true, points: true);
            // The cashier answers yes to paying the most in points, which gives the same split as
            // with points alone.
            view.YesNoAnswer = true;

            var ticket = Collect();

            Assert.Equal(100m, decimal.Parse(ticket.bonus));
            Assert.Equal(180m, decimal.Parse(ticket.Deposit));
        }

        [Fact]
        public void WhenTheCashFallsShortTheMostIsPaidInPointsOrTheCardIsRefused()
        {
            Rule(cash: true, points: true);
            // 200 still covers the 180 deposit, so the split stays the same.
            server.Card("T1").cash = 200;

            var ticket = Collect();

            Assert.Equal(100m, decimal.Parse(ticket.bonus));
            Assert.Equal(180m, decimal.Parse(ticket.Deposit));

            // 100 cannot cover the 180 deposit, so the card is refused.
            server.Card("T1").cash = 100;
            var refusal = Assert.Throws<PaymentActionFailedException>(() => Collect());
            Assert.Contains("не достаточно средств", refusal.Message);
        }

        [Fact]
        public void AnEmptyCardReadIsRefused()
        {
            // No track read means no card number.
            view.CardTrack = null;

            var refusal = Assert.Throws<PaymentActionFailedException>(() => Collect());

            Assert.Contains("Карта не прочитана", refusal.Message);
        }

        [Fact]
        public void AProductUnknownToTheServersMenuIsRefused()
        {
            // Collect still succeeds; the sale fails at Pay, when the server does not find the
            // soup.
            server.State.menu.Remove(soup.Id.ToString());
            Collect();

            var refusal = Assert.Throws<PaymentActionFailedException>(() => Pay(285));

            Assert.Contains(string.Format("Товар Суп с GUID {0} не найден", soup.Id), refusal.Message);
            // The refused sale leaves nothing on the server.
            Assert.Empty(server.State.sales);
        }

        [Fact]
        public void BonusAndDiscountTypesCannotBeAddedByHand()
        {
            var typeId = Front.Type(ProcessorNames.DepositProcessor).Id;

            // Both processors refuse CollectData; their payments are added only by the deposit's
            // OnPaymentAdded.
            Assert.Throws<PaymentActionFailedException>(() => new ZenreZaPaymentProcessorBonus().CollectData(order.Id, typeId, null, printer, view, context, progress));
            Assert.Throws<PaymentActionFailedException>(() => new ZenreZaPaymentProcessorDiscount().CollectData(order.Id, typeId, null, printer, view, context, progress));
        }
    }
}
