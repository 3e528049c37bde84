using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using LibSmartCard;
using Resto.Front.Api.RenvoLor.Properties;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.Host;
using Xunit;

namespace RenvoLor.Tests
{
    /// <summary>The plug-in's two buttons, called as the front calls a button's handler.</summary>
    public class ButtonTests : IDisposable
    {
        /// <summary>
        /// Read once when the type is first used, before any test changes it, so Dispose can
        /// restore the original timeout after tests that shorten it to 300.
        /// </summary>
        private static readonly int CardTimeout = Settings.Default.CardTimeout;
        /// <summary>
        /// Constructing Loyalty also points Settings.Default["Path"] at this server's port, so the
        /// plug-in talks to it for this test.
        /// </summary>
        private readonly Loyalty server = new Loyalty();
        private readonly ViewManager view = new ViewManager();
        private readonly ReceiptPrinter printer = new ReceiptPrinter();

        public void Dispose()
        {
            // Tests switch to the SCReader path and shorten the timeout; both settings are shared,
            // so they are reset here or the next test would inherit them.
            Settings.Default["UseNativeCardReader"] = true;
            Settings.Default["CardTimeout"] = CardTimeout;
            SCReader.Card = null;
            server.Dispose();
        }

        private static void Press(string handler, params object[] args)
        {
            try
            {
                // Handlers are private instance methods, so reflection is used; they run on
                // Front.Plugin, the single plug-in built for the process.
                typeof(Resto.Front.Api.RenvoLor.RenvoLor).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Front.Plugin, args);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps a handler's exception in TargetInvocationException; rethrowing the
                // inner one, with its stack kept, lets Assert.Throws see
                // PaymentActionFailedException itself.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private void ShowBalance()
        {
            Press("ShowBalance", view, printer, new ProgressBar());
        }

        /// <summary>
        /// The "right" values of the slip's "pair" elements, here the customer's name and the
        /// balance, from the slip at the given print index.
        /// </summary>
        private string[] Printed(int slip) =>
            printer.Printed[slip].Doc.Elements("pair").Select(p => (string)p.Attribute("right")).ToArray();

        [Fact]
        public void TheBalanceButtonPrintsTheCardsBalanceAndNothingForAnUnknownCard()
        {
            // The view's track is the card number when the native reader is on, as Dispose leaves
            // it.
            view.CardTrack = "1001";

            ShowBalance();

            Assert.Contains("Остаток по карте: 500.00р.", Front.Host.Messages);
            Assert.Equal(new[] { "Иван Петров", "500.00" }, Printed(0));

            // An unknown card raises no error here; the test only checks that no second slip is
            // printed.
            view.CardTrack = "9999";
            ShowBalance();

            // Still one slip, the one for card 1001.
            Assert.Single(printer.Printed);
        }

        [Fact]
        public void TheReadersCardUidIsTheCardNumberAndNoCardOnTheReaderIsNoCard()
        {
            // Off means the plug-in waits for a card on SCReader instead of taking the view's
            // track.
            Settings.Default["UseNativeCardReader"] = false;
            // The card number is the UID in hex, 04A1B2C3.
            SCReader.Card = new SCard(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 });

            ShowBalance();

            Assert.Equal(new[] { "Анна Смирнова", "80.50" }, Printed(0));

            SCReader.Card = null;
            // With no card present, a 300 timeout makes the wait end quickly in a refusal.
            Settings.Default["CardTimeout"] = 300;
            var refusal = Assert.Throws<PaymentActionFailedException>(() => ShowBalance());

            Assert.Equal("Карта не прочитана", refusal.Message);
            // The refused check prints nothing, so only the first slip remains.
            Assert.Single(printer.Printed);
        }

        [Fact]
        public void ACheckThatTimedOutLeavesNoReaderDetectingAndALateReadDoesNotEndTheNextWait()
        {
            Settings.Default["UseNativeCardReader"] = false;
            // Shortened so the first check times out quickly.
            Settings.Default["CardTimeout"] = 300;
            Assert.Throws<PaymentActionFailedException>(() => ShowBalance());

            var card = new SCard(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 });
            SCReader.Card = card;
            // Gives any detection still left running from the timed-out check time to pick up the
            // card.
            Thread.Sleep(300);

            // The plug-in's card stays empty, so nothing read the card after the wait ended.
            Assert.Equal("", Front.Plugin.card);

            // The read of a wait that already ended.
            Front.Plugin.CardInsertedHandler(null, new CardInsertedArgs(card, SCReader.ReaderName));
            // The reader is emptied and the normal timeout restored, so the next check has to wait
            // for a new read.
            SCReader.Card = null;
            Settings.Default["CardTimeout"] = CardTimeout;
            // The card arrives 300 after the check begins, so ShowBalance must still be waiting
            // for it and must not have finished on the late read above.
            Task.Delay(300).ContinueWith(_ => SCReader.Card = card);

            ShowBalance();

            Assert.Equal(new[] { "Анна Смирнова", "80.50" }, Printed(0));
        }

        [Fact]
        public void TheMenuUploadSendsActiveDishesByCategoryAndNoticesDishesWithoutOne()
        {
            var drinks = new ProductCategory("Напитки");
            // Front.Host is shared by all tests, so its products are cleared first.
            Front.Host.Products.Clear();
            Front.Host.Products.Add(new Product("Чай", drinks));
            Front.Host.Products.Add(new Product("Кофе", drinks));
            Front.Host.Products.Add(new Product("Борщ", new ProductCategory("Супы")));
            // Inactive, so it must not be uploaded, which leaves two categories and three dishes.
            Front.Host.Products.Add(new Product("Квас", drinks) { IsActive = false });

            Press("RefreshDishTree", view);

            Assert.Equal(new[] { "Чай", "Кофе", "Борщ" }, server.State.menu.Values);
            Assert.Equal("Меню успешно загружено: Uploaded 2 categories, 3 dishes", Front.Host.Messages.Last());

            // A dish with no category is not uploaded; the count stays 3 and the cashier gets an
            // extra notice.
            Front.Host.Products.Add(new Product("Хлеб", null));
            Press("RefreshDishTree", view);

            Assert.Equal("Меню успешно загружено: Uploaded 2 categories, 3 dishes. Но есть блюда без категории.", Front.Host.Messages.Last());
        }

        [Fact]
        public void WithNoServerTheCashierIsToldTheMenuWasNotUploaded()
        {
            Front.Host.Products.Clear();
            Front.Host.Products.Add(new Product("Чай", new ProductCategory("Напитки")));
            // Counted first, so the check below proves exactly one message was added.
            var messages = Front.Host.Messages.Count;
            Loyalty.Unreachable();

            Press("RefreshDishTree", view);

            Assert.Equal(messages + 1, Front.Host.Messages.Count);
            Assert.StartsWith("Ошибка при загрузке меню", Front.Host.Messages.Last());
        }
    }
}
