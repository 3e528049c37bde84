/*
 * Pays an order from a loyalty card through a remote ZenreZaApi service, with a fallback that uses
 * a record stored on the card itself. CollectData reads the card, either from a smart-card reader
 * whose insert event fills the static card field and signals a semaphore, or from the front's own
 * card input. It then splits the order total into discount, bonus points and deposit and saves
 * that split as TiketOrder rollback data. OnPaymentAdded turns the split into the order's Deposit,
 * Bonus and Discount payment items through SetType. Pay reports the sale to the server, or stores
 * it locally when offline, and in the offline case writes the lowered balance back to the card.
 * ReturnPayment undoes only sales that the storage manager marked as processed, and the static
 * card, token, SCard and data fields carry state from CollectData into these later calls.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.UI;
using System.Linq;
using System.Collections.Concurrent;
using Resto.Front.Api.V5.Exceptions;
using System.Threading;
using Newtonsoft.Json;
using LibSmartCard;
using System.Globalization;
using System.Text.RegularExpressions;
using Resto.Front.Api.RenvoLor.Storage;
using System.Data;
using System.Xml.Linq;

namespace Resto.Front.Api.RenvoLor
{
    public class ZenreZaPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Searched by PaymentSystemKey in the Bonus, Discount and Deposit getters, so it must hold
        /// the matching processors before any of those getters runs.
        /// </summary>
        public static List<IExternalPaymentProcessor> processors;
        private bool keyLoaded;


        /// <summary>
        /// Dispose pops and disposes these in reverse order of pushing.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Holds the last split saved by the online branch of CollectData. OnPaymentAdded, Pay and
        /// ReturnPayment fall back to it when the payment context returns no rollback data; the
        /// offline branch never assigns it.
        /// </summary>
        private static TiketOrder data { get; set; }
        /// <summary>
        /// Virtual so a derived processor can supply its own key; the base value is empty.
        /// </summary>
        public virtual string PaymentSystemKey => "";

        public virtual string PaymentSystemName => "";
        /// <summary>
        /// The same sector and length are used by GetDataFromCard and WriteDataToCard, so the
        /// record is read back from where it was written.
        /// </summary>
        private byte SectorNumber = 24;
        private byte DataLength = 48;
        private static IPaymentType bonus = null;
        /// <summary>
        /// Lazily resolves the first active payment type of the processor whose key is
        /// ProcessorNames.BonusProcessor. The result is cached once it is non-null; a null result
        /// is looked up again on the next access.
        /// </summary>
        public static IPaymentType Bonus
        {
            get
            {
                if (bonus == null)
                {
                    bonus = PluginContext.Operations.GetActivePaymentTypes(processors.FirstOrDefault(a => a.PaymentSystemKey == ProcessorNames.BonusProcessor)).FirstOrDefault();
                }
                return bonus;
            }
        }
        private static IPaymentType discount = null;
        /// <summary>
        /// Same lazy lookup and cache as Bonus, keyed by ProcessorNames.DiscountProcessor.
        /// </summary>
        public static IPaymentType Discount
        {
            get
            {
                if (discount == null)
                {
                    discount = PluginContext.Operations.GetActivePaymentTypes(processors.FirstOrDefault(a => a.PaymentSystemKey == ProcessorNames.DiscountProcessor)).FirstOrDefault();
                }
                return discount;
            }
        }
        private static IPaymentType deposit = null;
        /// <summary>
        /// Same lazy lookup and cache as Bonus, keyed by ProcessorNames.DepositProcessor.
        /// </summary>
        public static IPaymentType Deposit
        {
            get
            {
                if (deposit == null)
                {
                    deposit = PluginContext.Operations.GetActivePaymentTypes(processors.FirstOrDefault(a => a.PaymentSystemKey == ProcessorNames.DepositProcessor)).FirstOrDefault();
                }
                return deposit;
            }
        }
        /// <summary>
        /// Brings the order's payment item of one type to the given sum and min/max bounds in its
        /// own edit session. An existing item is deleted when sum is 0 and delete is true;
        /// otherwise its sum is changed. A missing item is added only when sum is non-zero or
        /// delete is false. For example, Deposit with sum 0, max 500 and delete false adds a zero
        /// item capped at 500. The order is fetched again on each call, so it reflects changes
        /// submitted by earlier calls.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool delete = true)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item != null)
            {
                if (sum == 0 && delete)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", item.Type.Name);
                    session.DeletePaymentItem(item, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", item.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, item, order);
                }
                // Submitted only when something changed; a missing item with zero sum and delete
                // true submits nothing.
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else
            {
                if (sum != 0 || !delete)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    // The add call carries no bounds, so the follow-up change applies min and max
                    // to the new item.
                    var stub = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, stub, order);
                    operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
                }
            }

        }
        /// <summary>
        /// A null lease keeps this remoted object alive for as long as its domain lives, instead of
        /// letting it expire after the default lease time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// Set by CardInsertedHandler to the card last seen by the reader. The offline branch of
        /// CollectData and Pay read and write the card's record through it.
        /// </summary>
        public static SCard SCard
        {
            get; private set;
        }

        public static string Reader
        {
            get; private set;
        }

        /// <summary>
        /// Starts empty with a maximum count of 1. CardInsertedHandler releases it after storing
        /// the UID in card, and CollectData waits on it with a timeout.
        /// </summary>
        public static Semaphore sem = new Semaphore(0, 1);
        /// <summary>
        /// Also starts empty; the insert handler waits on it after signalling sem.
        /// </summary>
        public static Semaphore sem2 = new Semaphore(0, 1);
        /// <summary>
        /// Card identifier from the last read: an uppercase hex UID from the reader, or the full
        /// track from the front's input. An empty string means no card was read.
        /// </summary>
        public static string card = "";
        /// <summary>
        /// Session token from the last successful Login. Pay re-authorizes with this static token
        /// and card, not with the values kept in data.
        /// </summary>
        private static string token = "";
        /// <summary>
        /// Replaced at each online or offline CollectData and cancelled at the end of Pay.
        /// </summary>
        private static CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// Reads a card, then works out how the order can be paid from it. The outcome is one of
        /// three: an online split from the server's balances and rules, an offline split from the
        /// card's own record, or a PaymentActionFailedException. The split is stored as rollback
        /// data for OnPaymentAdded and Pay.
        /// </summary>
        public virtual void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            try
            {
                PluginContext.Log.InfoFormat("Start");
                var order = GetOrderSafe(orderId);
                card = "";
                // The setting chooses between the smart-card reader with event handlers and the
                // front's own card popup.
                if (!Properties.Settings.Default.UseNativeCardReader)
                {
                    SCReader reader = new SCReader();
                    reader.EstablishContext();
                    progressBar.ChangeMessage("Приложите карту");
                    // Drops a read that came in after an earlier wait had ended.
                    sem.WaitOne(0);
                    // Handlers are attached before detection starts, so an insert raised right
                    // away is not missed.
                    reader.CardInserted += CardInsertedHandler;
                    reader.CardRemoved += CardRemovedHandler;
                    reader.RunCardDetection();
                    PluginContext.Log.InfoFormat("RunCardDetection");
                    PluginContext.Log.InfoFormat("Waiting for card");
                    progressBar.ChangeMessage("Пожалуйста, не вынимайте карточку");
                    // If no card arrives within CardTimeout, card stays empty and the check below
                    // fails the payment.
                    sem.WaitOne(Properties.Settings.Default.CardTimeout);
                    // Handlers are detached and detection stopped whether the wait succeeded or
                    // timed out, so a later insert cannot change card.
                    reader.CardInserted -= CardInsertedHandler;
                    reader.CardRemoved -= CardRemovedHandler;
                    reader.StopCardDetection();
                }
                else
                {
                    var input = viewManager.ShowInputPopup("Приложите карту", Resto.Front.Api.V5.Data.View.InputTypes.Card);
                    var cardInput = input as Resto.Front.Api.V5.Data.View.ICardInputResult;
                    // A cancelled popup or a result that is not card input leaves card empty.
                    card = cardInput?.FullCardTrack ?? "";
                }
                if (card == "")
                {
                    throw new PaymentActionFailedException("Карта не прочитана");
                }
                source = new CancellationTokenSource();
                PluginContext.Log.InfoFormat("Login");
                // Three outcomes are handled below: success "true" goes online, a null response is
                // treated as no connection (offline mode), and anything else fails with the
                // server's description.
                var loginResponse = ZenreZaApi.Login(Properties.Settings.Default.Login, Properties.Settings.Default.Password, Properties.Settings.Default.Id);
                PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", loginResponse?.success?.ToString() ?? "null", loginResponse?.description ?? "null");
                if (loginResponse?.success.ToLower() == "true")
                {
                    token = loginResponse.token;
                    var cardNumber = card;
                    PluginContext.Log.InfoFormat("Card: {0}", cardNumber);
                    PluginContext.Log.InfoFormat("CardAutorization");
                    var response = ZenreZaApi.CardAuthorization(cardNumber, Properties.Settings.Default.Id, token);
                    PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", response.success.ToString(), response.description);
                    if (response.success.ToLower() == "true")
                    {
                        // Both '.' and ',' become the current culture's separator, so "1500.50"
                        // and "1500,50" both parse to 1500.5. The "#.##" format prints zero as an
                        // empty string, which is why the next check restores "0".
                        var orderTiket = new TiketOrder{
                            card = cardNumber,
                            token = token,
                            cash = decimal.Parse(response.result.cash.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)).ToString("#.##"),
                            points = response.result.points,
                            disc = response.result.discount
                        };
                        if (orderTiket.cash == "")
                        {
                            orderTiket.cash = "0";
                        }
                        PluginContext.Log.InfoFormat("Card:{0}, Cash:{1}, Discount:{2}", cardNumber, orderTiket.cash, response.result.discount);
                        // The card's general discount percentage, applied to every item unless a
                        // category rule gives more.
                        decimal discount = decimal.Parse(orderTiket.disc);
                        // Categories of the non-deleted product items, sent so the server returns
                        // the rules that apply to this order.
                        List<DishCategory> categories = order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a => !a.Deleted).Where(a => a.Product.Category != null).Select(a => new DishCategory{ category=a.Product.Category.Name,guid= a.Product.Category.Id.ToString() }).Distinct().ToList();
                        PluginContext.Log.InfoFormat("GetSimplyRules");
                        var ruleResponse= ZenreZaApi.GetSellSimplyRules(orderTiket.card, Properties.Settings.Default.Id, categories, orderTiket.token);
                        if (ruleResponse.success.ToLower() != "true")
                        {
                            PluginContext.Log.Error("Нет правил для скидок");
                            throw new PaymentActionFailedException("Нет правил для скидок");
                        }
                        PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", ruleResponse.success.ToString(), ruleResponse.description);
                        // sum collects the total discount; minBonusSum is the part that must be
                        // paid by points; maxBonusSum is the part that may be paid by points.
                        decimal sum = 0;
                        decimal minBonusSum = 0;
                        decimal maxBonusSum = 0;
                        PluginContext.Log.Info("Ищем списки по категориям");
                        var products = order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem);
                        if (products!=null)
                        {
                            foreach (var product in products.Where(a => !a.Deleted))
                            {
                                decimal specialDisc = 0;
                                if (product.Product.Category != null)
                                {
                                    PluginContext.Log.InfoFormat("Товар: {0}, Категория: {1}", product.Product.Name, product.Product.Category.Name);
                                    // A rule matches when its category guid equals the product
                                    // category Id as a string.
                                    var rule = ruleResponse.rules.FirstOrDefault(a => a.category.guid == product.Product.Category.Id.ToString());
                                    if (rule!=null)
                                    {
                                        PluginContext.Log.InfoFormat("Найдено правило: {0}",rule.category.category+" : "+ rule.discount);
                                        specialDisc = rule.discount;
                                        // Items whose rule allows points add to the maximum. Those
                                        // whose rule also forbids cash add to the minimum too,
                                        // since only points can pay for them. For example, 2 × 150
                                        // with points but no cash adds 300 to both.
                                        if (rule.points)
                                        {
                                            if (!rule.cash && rule.points)
                                            {
                                                minBonusSum += product.Amount * product.Price;
                                                PluginContext.Log.InfoFormat("Min bonus += {0}",product.Amount * product.Price);
                                            }
                                            maxBonusSum += product.Amount * product.Price;
                                            PluginContext.Log.InfoFormat("Max bonus += {0}", product.Amount * product.Price);
                                        }
                                    }
                                }
                                PluginContext.Log.InfoFormat("Специальная скидка (сумма скидки): {0}({1}). Общая скидка: {2}({3})",specialDisc,product.Amount * product.Price * specialDisc / 100, discount, product.Amount * product.Price * discount / 100);
                                // Each item takes the larger of the two percentages. For example,
                                // 2 × 150 with a general 5% and a special 10% gives 300 × 10 / 100
                                // = 30.
                                decimal realDisc = discount > specialDisc ? product.Amount * product.Price * discount / 100 : product.Amount * product.Price * specialDisc / 100;
                                PluginContext.Log.InfoFormat("Итого скидка: {0}. Общая скидка: {1}", realDisc,sum);
                                sum += realDisc;
                            }
                        }
                        var bonus = minBonusSum;
                        // The maximum is capped at the card's points balance, with a null balance
                        // read as 0. For example, a maximum of 400 with "250" points becomes 250.
                        maxBonusSum = maxBonusSum > decimal.Parse(orderTiket.points??"0") ? decimal.Parse(orderTiket.points??"0") : maxBonusSum;
                        // Deposit is what cash must cover once the discount and the mandatory
                        // points are taken off.
                        var deposit = order.FullSum - sum - minBonusSum;
                        PluginContext.Log.InfoFormat("Deposit = {0}. Disc = {1}. Min Bonus = {2}. Max Bonus = {3}", deposit, sum, bonus, maxBonusSum);

                        // If cash covers the deposit, the cashier may choose to spend the maximum
                        // points. Otherwise the maximum is forced, and the payment fails if cash
                        // is still short. For example, FullSum 1000, discount 100, min 0, max 250
                        // and cash 800 gives a deposit of 900; that is above 800, so bonus becomes
                        // 250 and the deposit 650, which passes.
                        if (deposit <= decimal.Parse(orderTiket.cash))
                        {
                            // The question is asked only when there is a real range to choose;
                            // declining keeps the minimum.
                            if (maxBonusSum> 0 && minBonusSum!=maxBonusSum && viewManager.ShowYesNoPopup("Оплата бонусами", string.Format(@"Минимальная сумма оплаты бонусами {0}. Максимальная сумма {1}. Оплатить {1} бонусами?",minBonusSum,maxBonusSum)))
                            {
                                bonus = maxBonusSum;
                                deposit = order.FullSum - sum - bonus;
                            }
                        }
                        else
                        {
                            bonus = maxBonusSum;
                            deposit = order.FullSum - sum - bonus;
                            if (deposit > decimal.Parse(orderTiket.cash))
                            {
                                throw new PaymentActionFailedException(string.Format("Депозит: {0}р. Бонусы: {1}; К оплате: {2}р. Мак. бонусами = {3}. Оплата не возможна. не достаточно средств.", orderTiket.cash,orderTiket.points,order.FullSum,maxBonusSum));
                            }
                        }
                        PluginContext.Log.InfoFormat("Deposit: {0}", deposit);
                        // Shows the card's cash balance as read before this payment.
                        PluginContext.Operations.AddNotificationMessage($"Остаток по карте: {orderTiket.cash}р. ", PaymentSystemName, TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                        // "0.##" prints zero as "0", so the later decimal.Parse calls on Deposit
                        // get a number.
                        orderTiket.Deposit = deposit.ToString("0.##");
                        orderTiket.Discount = sum.ToString();
                        orderTiket.bonus = bonus.ToString();
                        orderTiket.OrderNum = order.Number.ToString();

                        // Saved both in the context and in the static field, which later steps use
                        // when the context returns nothing.
                        context.SetRollbackData(orderTiket);
                        data = orderTiket;
                        PluginContext.Log.Info("SetRollBackData done");
                    }
                    else
                    {
                        throw new PaymentActionFailedException(response.description);
                    }
                }
                else if (loginResponse == null)
                {
                    // With no server response, the card's own record, read through SCard, decides
                    // the payment. SCard is set only by CardInsertedHandler.
                    var cardNumber = card;
                    PluginContext.Log.InfoFormat("Offline mode. Card: {0}", cardNumber);
                    CardData cardData = null;
                    try
                    {
                        cardData = GetDataFromCard();
                    }
                    catch (Exception e)
                    {
                        // Card library errors get a generic message; any other error passes its
                        // own message on.
                        if (e is SCException)
                        {
                            var exception = e as SCException;
                            PluginContext.Log.InfoFormat("Code is {0}. Exeption is {1}", exception.Code, exception.ToString());
                            throw new PaymentActionFailedException("Ошибка при работе с картой");
                        }
                        else
                        {
                            PluginContext.Log.Info(e.ToString());
                            throw new PaymentActionFailedException(e.Message);
                        }
                    }
                    // An expired card is rejected before any sums are worked out.
                    if (cardData.CardValidUntil < DateTime.Now)
                        throw new PaymentActionFailedException("Карта не активна");
                    // Offline, only the card's stored percentage applies, with no category rules
                    // or points. For example, 1000 at 10% gives a discount of 100 and a deposit of
                    // 900.
                    decimal discount = order.FullSum * cardData.CurrentDiscount / 100;
                    decimal deposit = order.FullSum - discount;
                    PluginContext.Log.InfoFormat("Deposit: {0}", deposit);
                    PluginContext.Operations.AddNotificationMessage($"Offline режим. Баланс: {cardData.Balance}, Скидка: {discount}, К оплате: {deposit}", PaymentSystemName, TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                    TiketOrder orderTiket = new TiketOrder();
                    orderTiket.Deposit = deposit.ToString("0.##");
                    orderTiket.Discount = discount.ToString();
                    orderTiket.OrderNum = order.Number.ToString();
                    orderTiket.token = "";
                    orderTiket.card = cardNumber;
                    orderTiket.cash = cardData.Balance.ToString();
                    orderTiket.disc = cardData.CurrentDiscount.ToString();
                    orderTiket.points = cardData.PointsBalance.ToString();
                    // Keeping the record lets Pay write the lowered balance back to the card.
                    orderTiket.CardData = cardData;
                    if (order.FullSum - discount > cardData.Balance)
                        throw new PaymentActionFailedException("Недостаточно денег для оплаты заказа");
                    context.SetRollbackData(orderTiket);
                    PluginContext.Log.Info("SetRollBackData done");
                }
                else
                {
                    throw new PaymentActionFailedException(loginResponse.description);
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped once more with a common prefix, including the
                // PaymentActionFailedException thrown above.
                PluginContext.Log.Info(ex.ToString());
                throw new PaymentActionFailedException("Ошибка при проверке карты.\r\n" + ex.Message);
            }
            finally
            {
                PluginContext.Log.Info("Finally for collect data");
            }
        }
        /// <summary>
        /// Reads from the card every 100 ms until the token is cancelled, ignoring card library
        /// errors. Cancellation ends the loop by throwing OperationCanceledException.
        /// </summary>
        public void Test(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                byte b = 20;
                try
                {
                    var card = SCard;
                    card.Read(b, DataLength);
                }
                catch (SCException)
                {
                }
                System.Threading.Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Reads the card's record from SectorNumber. A status other than 0x9000, the smart-card
        /// success status word, becomes a generic exception. Parse and card library errors are
        /// logged and rethrown unchanged for CollectData to map.
        /// </summary>
        private CardData GetDataFromCard()
        {
            if (SCard == null)
                throw new Exception("Карта не считана!");
            try
            {
                var card = SCard;
                var result = card.Read(SectorNumber, DataLength);
                PluginContext.Log.InfoFormat("Read status: {0:X}",result.Status);
                if (result.Status != 0x9000)
                    throw new Exception("Ошибка при чтении карты");
                var data = new CardData();
                try
                {
                    data.FromByteArray(result.Data);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    throw;
                }
                PluginContext.Log.InfoFormat("Read is success");
                return data;
            }
            catch (SCException e)
            {
                PluginContext.Log.Info(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds the updated record with GetCardData and writes it to the same sector it is read
        /// from. A card library error becomes a generic exception asking the cashier to repeat the
        /// operation.
        /// </summary>
        private CardData WriteDataToCard(CardResult result, CardData orig)
        {
            var newData = GetCardData(result, orig);
            if (newData == null)
            {
                PluginContext.Log.Info("Данные актуальны");
                // Returns the existing record unchanged when there is nothing new to write.
                return orig;
            }
            PluginContext.Log.Info(newData.ToString());
            var data = newData.ToByteArray();
            if (SCard == null)
                throw new Exception("Карта не считана!");
            try
            {
                var card = SCard;
                var res = card.Write(SectorNumber, data);
                PluginContext.Log.InfoFormat("Write status: {0:X}", res.Status);
                if (res.Status != 0x9000)
                    throw new Exception("Ошибка при записи на карту");
                PluginContext.Log.InfoFormat("Write is success");
                return newData;
            }
            catch (SCException e)
            {
                PluginContext.Log.Info(e.ToString());
                throw new Exception("Ошибка при записи на карту! Повторите операцию!");
            }


        }
        /// <summary>
        /// Builds the record to write from server-style strings. It starts from a copy of orig made
        /// through a byte round-trip, or from fresh defaults valid for one year when orig is null.
        /// Any failure becomes a single generic parse exception.
        /// </summary>
        private CardData GetCardData(CardResult result, CardData orig)
        {
            try
            {
                var newData = new CardData();
                if (orig == null)
                {
                    newData.SchemeVersion = 1;
                    newData.BalanceChangeTimestamp = DateTime.Now;
                    newData.PointsBalanceChangeTimestamp = DateTime.Now;
                    newData.CardIssueDate = DateTime.Now;
                    newData.CardValidUntil = DateTime.Now.AddYears(1);
                    newData.IsCardBlocked = false;
                }
                else
                    newData.FromByteArray(orig.ToByteArray());
                // Only '.' is replaced here, so a value with ',' parses only where ',' is the
                // culture's separator.
                newData.Balance = decimal.Parse(result.cash.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                newData.PointsBalance = decimal.Parse(result.points.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                // The parsed integer is cast to byte, so the discount must lie between 0 and 255.
                newData.CurrentDiscount = (byte)int.Parse(result.discount);
                // Timestamps move only when the balance actually changed, so rewriting the same
                // values keeps the old times.
                if (orig != null)
                {
                    if (newData.Balance != orig.Balance)
                    {
                        newData.BalanceChangeTimestamp = DateTime.Now;
                    }
                    if (newData.PointsBalance != orig.PointsBalance)
                    {
                        newData.PointsBalanceChangeTimestamp = DateTime.Now;
                    }
                }
                return newData;
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                throw new Exception("Ошибка при разборе данных");
            }
        }

        /// <summary>
        /// Swallows and logs card library errors only; any other exception reaches the code that
        /// raised the reader event.
        /// </summary>
        public void HandleOperation(Action operation)
        {
            try
            {
                operation.Invoke();
            }
            catch (SCException ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs on the reader's insert event. It stores the card and reader, connects and reads the
        /// UID, and on success publishes the UID and wakes CollectData. A non-success status leaves
        /// card empty, so CollectData times out.
        /// </summary>
        public void CardInsertedHandler(object sender, CardInsertedArgs args)
        {
            HandleOperation(() =>
            {
                PluginContext.Log.InfoFormat("Card inserted");
                var card = args.Card;
                SCard = args.Card;
                Reader = args.Reader;
                card.Connect(args.Reader, LibSmartCard.WinSCard.Protocol.T0orT1);
                card.BeginTransaction();
                try
                {
                    var result = card.ReadUID();
                    PluginContext.Log.InfoFormat("Read statusL {0}", result.Status);
                    if (result.Status == 0x9000)
                    {
                        PluginContext.Log.InfoFormat("{0} bytes read", result.Data.Length);
                        string id = "";
                        foreach (var b in result.Data)
                        {
                            // Each byte becomes two hex digits; for example 0x04, 0xA1 gives
                            // "04A1", since PadLeft restores the leading zero that "X" drops.
                            id += b.ToString("X").ToUpper().PadLeft(2, '0');
                        }
                        PluginContext.Log.InfoFormat("Card: {0}", id);
                        ZenreZaPaymentProcessor.card = id;
                        // Wakes the waiting CollectData, then blocks this handler on sem2.
                        ZenreZaPaymentProcessor.sem.Release(1);
                        ZenreZaPaymentProcessor.sem2.WaitOne();
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    throw;
                }
                finally
                {
                    PluginContext.Log.Info("Finally for CardInsert");
                }
            });
        }

        public void CardRemovedHandler(object sender, CardRemovedArgs args)
        {
            HandleOperation(() =>
            {
                PluginContext.Log.InfoFormat("Card removed");
            });
        }

        /// <summary>
        /// Applies the stored split to the order's payment items. All three types are first cleared
        /// to zero, which removes items left by an earlier attempt. Discount and bonus are then set
        /// as fixed sums with min and max equal to the sum. Deposit is added at zero with a maximum
        /// of the computed deposit, and delete is false so the item exists even then.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            try
            {
                var data = context.GetRollbackData<TiketOrder>()??ZenreZaPaymentProcessor.data;
                PluginContext.Log.InfoFormat("Data is {0}",data.ToString());
                var bonusDisc = decimal.Parse(data.Discount);
                // A null bonus, as in the offline split, counts as 0.
                var bonusSum = decimal.Parse(data.bonus??"0");
                try
                {
                    SetType(Deposit, order.Id, 0, 0, 0, operations);
                    SetType(Bonus, order.Id, 0, 0, 0, operations);
                    SetType(Discount, order.Id, 0, 0, 0, operations);
                    SetType(Discount, order.Id, bonusDisc, bonusDisc, bonusDisc, operations);
                    SetType(Bonus, order.Id, bonusSum, bonusSum, bonusSum, operations);
                    SetType(Deposit, order.Id, 0, 0, decimal.Parse(data.Deposit), operations, false);
                }
                catch (Exception e)
                {
                    PluginContext.Log.InfoFormat(e.ToString());
                    throw new PaymentActionFailedException("Ошибка при добавлении типов оплаты");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            finally
            {
                PluginContext.Log.Info("Finally for OnPaymentAdded");
            }
        }

        /// <summary>
        /// Returns null when no id is given; otherwise returns the result of TryGetOrderById.
        /// </summary>
        private static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId.HasValue ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
        }

        /// <summary>
        /// Reports the sale to the server, unless the storage manager already marks this order as
        /// processed, which makes repeated calls a no-op. The sum argument is only logged and
        /// stored; the amounts sent come from the saved split.
        /// </summary>
        public void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            try
            {
                PluginContext.Log.InfoFormat("Pay for sum " + sum);
                if (StorageManager.Instance.TryGetBonusItemById(orderId.Value) != null && StorageManager.Instance.TryGetBonusItemById(orderId.Value).IsProcessed)
                {
                    PluginContext.Log.Info("Allready processed");
                    return;
                }
                var data = context.GetRollbackData<TiketOrder>()??ZenreZaPaymentProcessor.data;
                var order = GetOrderSafe(orderId);
                List<DishSell> dishes = new List<DishSell>();
                foreach (var product in order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a => !a.Deleted))
                {
                    DishSell dish = new DishSell
                    {
                        price = product.Price,
                        category = product.Product.Category == null ? "" : product.Product.Category.Name,
                        name = product.Product.Name,
                        quantity = product.Amount,
                        guid = product.Product.Id.ToString()
                    };
                    dishes.Add(dish);
                }
                var paymentSum = new Dictionary<string, decimal>();
                // Cash is sent as deposit plus discount. For example, deposit 650, discount 100
                // and bonus 250 send cash 750, points 250 and discount 100.
                paymentSum.Add("cash", decimal.Parse(data.Deposit) + decimal.Parse(data.Discount));
                paymentSum.Add("points", decimal.Parse(data.bonus ?? "0"));
                paymentSum.Add("discount", decimal.Parse(data.Discount));
                PluginContext.Log.InfoFormat("SellSimply");
                var response = ZenreZaApi.SellSimply(data.card, Properties.Settings.Default.Id, dishes, paymentSum, orderId.Value.ToString(), data.token,out string guid);
                PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", response?.success?.ToString() ?? "null", response?.description ?? "null");
                if (response?.success == "true")
                {
                    PluginContext.Log.InfoFormat("Payment succesful");
                    // Fetches fresh balances after the sale and stores them as JSON with the
                    // processed flag and sum, which ReturnPayment requires.
                    var resp = ZenreZaApi.CardAuthorization(card, Properties.Settings.Default.Id, token);
                    PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", resp.success.ToString(), resp.description);
                    var clientCard = JsonConvert.SerializeObject(resp);
                    // Any earlier entry is removed first, so each order keeps a single storage
                    // item.
                    if (StorageManager.Instance.TryGetBonusItemById(orderId.Value) != null)
                    {
                        StorageManager.Instance.RemoveBonusItem(orderId.Value);
                    }
                    StorageManager.Instance.AddBonusItem(orderId.Value, string.Empty, clientCard, string.Empty);
                    StorageManager.Instance.SetProcessed(orderId.Value,sum);
                }
                else if (response == null)
                {
                    PluginContext.Log.Info("Offline mode");
                    if (StorageManager.Instance.TryGetBonusItemById(orderId.Value) != null)
                    {
                        StorageManager.Instance.RemoveBonusItem(orderId.Value);
                    }
                    // Stored with the guid returned by SellSimply but not marked processed, so the
                    // check at the top does not skip a later Pay and ReturnPayment ignores it.
                    StorageManager.Instance.AddBonusItem(orderId.Value, guid, string.Empty, string.Empty);
                }
                else
                {
                    if (response.description.Contains("Item") && response.description.Contains("not found"))
                    {
                        // Captures the item name and GUID from the server's text to build a
                        // localized message; other texts pass through unchanged.
                        Regex r = new Regex("Item (.*?) with GUID (.*?) not found");
                        var m = r.Match(response.description);
                        if (m.Success)
                        {
                            var d = string.Format(@"Товар {0} с GUID {1} не найден. Оплата невозможна.", m.Groups[1].Value, m.Groups[2].Value);
                            PluginContext.Log.InfoFormat("Description: {0}", d);
                            throw new PaymentActionFailedException(d);
                        }
                        else
                        {
                            throw new PaymentActionFailedException(response.description);
                        }
                    }
                    else
                    {
                        throw new PaymentActionFailedException(response.description);
                    }

                }
                try
                {
                    // Only an offline sale has the card's record to lower.
                    if (data.CardData != null)
                    {
                        CardResult cardResult = new CardResult();
                        // The card keeps its balance minus the deposit, for example 1000 − 900 =
                        // 100, while points and discount stay the same.
                        cardResult.cash=(data.CardData.Balance - decimal.Parse(data.Deposit)).ToString();
                        cardResult.points = data.CardData.PointsBalance.ToString();
                        cardResult.discount = data.CardData.CurrentDiscount.ToString();
                        WriteDataToCard(cardResult, data.CardData);
                    }
                    // Reached whether or not a card record was written.
                    source.Cancel();
                }
                catch (Exception ex)
                {
                    // A failed card update is only logged, so the sale still stands.
                    PluginContext.Log.Info(ex.ToString());
                    PluginContext.Log.Info("Обновление не успешно");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Every error, including the PaymentActionFailedException thrown above, is
                // rethrown with a no-connection prefix.
                throw new PaymentActionFailedException("Нет связи с сервером.\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Accepts an emergency cancel without calling the server, the card or storage.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            return;
        }

        /// <summary>
        /// Sends a return only for orders stored as processed by an online Pay. It logs in again
        /// for a new token, sends the non-deleted items without prices, and on success removes the
        /// storage entry, so a second return is skipped.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            try
            {
                if (StorageManager.Instance.TryGetBonusItemById(orderId.Value) == null || !StorageManager.Instance.TryGetBonusItemById(orderId.Value).IsProcessed)
                {
                    PluginContext.Log.Info("No sent sale to return");
                    return;
                }
                PluginContext.Log.InfoFormat("Return payment");
                PluginContext.Log.InfoFormat("Login");
                var login = ZenreZaApi.Login(Properties.Settings.Default.Login, Properties.Settings.Default.Password, Properties.Settings.Default.Id);
                PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", login.success.ToString(), login.description);
                var data = context.GetRollbackData<TiketOrder>()??ZenreZaPaymentProcessor.data;
                var order = GetOrderSafe(orderId);
                List<DishReturnSell> dishes = new List<DishReturnSell>();
                foreach (var product in order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a => !a.Deleted))
                {
                    DishReturnSell dish = new DishReturnSell
                    {
                        category = product.Product.Category == null ? "" : product.Product.Category.Name,
                        name = product.Product.Name,
                        quantity = product.Amount,
                        guid = product.Product.Id.ToString()
                    };
                    dishes.Add(dish);
                }
                
                PluginContext.Log.InfoFormat("ReturnSellSimply");
                var response = ZenreZaApi.ReturnSellSimply(data.card, Properties.Settings.Default.Id, dishes, orderId.Value.ToString(), login.token);
                PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", response.success.ToString(), response.description);
                if (response.success == "true")
                {
                    PluginContext.Log.InfoFormat("Return payment succesful");
                    StorageManager.Instance.RemoveBonusItem(orderId.Value);
                }
                else
                {
                    throw new PaymentActionFailedException(response.description);
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Disposes the tracked subscriptions, the last one pushed first.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// Leaves preliminary payment edits unhandled by returning false for every order.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            return false;
        }
    }
}
