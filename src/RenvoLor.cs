/*
 * Hosts a front-office plug-in that links card payments, balance checks and menu upload to an
 * external service through ZenreZaApi. The constructor registers three payment processors, both in
 * the static list ZenreZaPaymentProcessor.processors and with the host. It then adds buttons, a
 * one-minute timer and a cheque-printing hook, pushing each returned disposable onto one stack
 * that Dispose empties newest first. ShowBalance gets a card number in one of two ways: from the
 * smart-card reader, where CardInsertedHandler passes it through the sem semaphore and the card
 * field, or from the host's input popup. ProcessOffline resends stored bonus items, and PrintCheck
 * appends a stored balance to the cheque.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using LibSmartCard;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.RenvoLor.Properties;
using Resto.Front.Api.V5.UI;
using Action = System.Action;


namespace Resto.Front.Api.RenvoLor
{
    [PluginLicenseModuleId(21017418)]
    public class RenvoLor : IFrontPlugin
    {
        /// <summary>
        /// Every registration, button, timer and hook goes here, along with the deposit processor;
        /// popping them undoes setup in reverse.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        public RenvoLor()
        {
            subscriptions = new Stack<IDisposable>();

            var depositProcessor = new ZenreZaPaymentProcessorDeposit();
            var discountProcessor = new ZenreZaPaymentProcessorDiscount();
            var bonusProcessor = new ZenreZaPaymentProcessorBonus();

            PluginContext.Log.Info("RenvoLor Payment Type Initialization started.");
            try
            {
                // The static list is created anew here and holds the same three instances
                // registered with the host below, so code that reads it sees the objects the host
                // calls.
                ZenreZaPaymentProcessor.processors = new List<IExternalPaymentProcessor>();
                ZenreZaPaymentProcessor.processors.Add(depositProcessor);
                ZenreZaPaymentProcessor.processors.Add(discountProcessor);
                ZenreZaPaymentProcessor.processors.Add(bonusProcessor);
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(depositProcessor));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(discountProcessor));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(bonusProcessor));

            }
            catch (LicenseRestrictionException ex)
            {
                // On a license or registration failure, the host is asked to shut the plug-in
                // down. The constructor then returns before the UI dispatcher, buttons, timer and
                // cheque hook are set up; registrations already pushed stay on the stack for
                // Dispose.
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
                    depositProcessor.PaymentSystemKey,
                    depositProcessor.PaymentSystemName,
                    ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }

            // Ensures a WPF Application with a running dispatcher exists in the process before the
            // rest of the setup.
            InitializeUiDispatcher();

            // The menu-upload button is added only when the ShowMeuButton setting is on.
            if(Settings.Default.ShowMeuButton)
                subscriptions.Push(PluginContext.Integration.AddButton("Zenreza - Обновить дерево блюд", (v, rp, pb) =>
                {
                    RefreshDishTree(v);
                }));

            // Fires at once and then every minute. Each tick calls ProcessOffline on a pool
            // thread, so a slow run can overlap the next one. A failed tick is logged, and the next
            // one tries again.
            subscriptions.Push(Observable.Timer(TimeSpan.Zero, TimeSpan.FromMinutes(1))
                .Subscribe(t =>
                {
                    try
                    {
                        ProcessOffline();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }));

            // The deposit processor is itself disposable and is released with the other entries.
            subscriptions.Push(depositProcessor);

            subscriptions.Push(PluginContext.Integration.AddButton("Zenreza - баланс карты", (v, rp, pb) =>
            {
                ShowBalance(v, rp, pb);
                
            }));

            // PrintCheck runs for each cash cheque being printed, and its return value is handed
            // back to the host.
            subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(PrintCheck));

            
        }

        /// <summary>
        /// The dispatcher is shut down before any subscription is released.
        /// </summary>
        public void Dispose()
        {
            if (uiDispatcherStarted)
                ShutdownUiDispatcher();
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Looks up a bonus item stored for the order, whose Name holds the service's JSON reply,
        /// and puts its card balance under the cheque. The cash string is brought to two decimals
        /// with a comma: "150.5" becomes "150,50", and "150" becomes "150,00". With no stored item,
        /// or on any error (logged at Info level), it returns null.
        /// </summary>
        public CashCheque PrintCheck(Guid order)
        {
            try
            {
                var bonusItem = Storage.StorageManager.Instance.TryGetBonusItemById(order);
                if (bonusItem != null)
                {
                    var response = JsonConvert.DeserializeObject<Response>(bonusItem.Name);
                    var b = response.result.cash;
                    if (b.Contains("."))
                    {
                        if (b.Split('.')[1].Length == 1)
                        {
                            b = b + "0";
                        }
                    }
                    else
                    {
                        b = b + ".00";
                    }
                    b = b.Replace(".", ",");
                    return new CashCheque()
                    {
                        AfterCheque = new XElement(
                            "doc",
                            new XElement("line"),
                        new XElement("pair",
                            new XAttribute("left", "Остаток по карте"),
                            new XAttribute("right", b),
                            new XAttribute("fit", "right")),
                        new XElement("line"))
                    };
                }
                
            }
            catch(Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Starts empty with a maximum count of one; CardInsertedHandler releases it after a good
        /// read, and ShowBalance waits on it. A second Release before a wait takes the first would
        /// exceed the maximum and throw, and the handler's catch logs that.
        /// </summary>
        public Semaphore sem = new Semaphore(0, 1);
        /// <summary>
        /// Last card number read. It is shared between the reader handler and ShowBalance, which
        /// clears it before each read and treats empty as no card.
        /// </summary>
        public string card = "";
        /// <summary>
        /// Connects to the inserted card and reads its UID. On status word 0x9000, the ISO 7816
        /// success code, it stores the UID as hex in the card field and signals sem. Any other
        /// status leaves card empty, so the wait in ShowBalance runs to its timeout.
        /// </summary>
        public void CardInsertedHandler(object sender, CardInsertedArgs args)
        {
            HandleOperation(
                delegate ()
                {
                    PluginContext.Log.InfoFormat("Card inserted");

                    var card = args.Card;
                    var data = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, };

                    card.Connect(args.Reader);
                    card.BeginTransaction();
                    
                    try
                    {
                        var result = card.ReadUID();
                        PluginContext.Log.InfoFormat("Read statusL {0}", result.Status);
                        
                        if (result.Status == 0x9000)
                        {
                            PluginContext.Log.InfoFormat("{0} bytes read", result.Data.Length);
                            
                            var cardNumber = "";
                            // Each byte becomes two uppercase hex digits, so the bytes 0x04 and
                            // 0xA1 give "04A1"; PadLeft restores the zero that "X" drops for 0x04.
                            foreach (var b in result.Data)
                                cardNumber += b.ToString("X").ToUpper().PadLeft(2, '0');
                            PluginContext.Log.InfoFormat("Card: {0}", cardNumber);
                            // The this. prefix is needed because the local card above shadows the
                            // field.
                            this.card = cardNumber;
                            sem.Release(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                    finally
                    {
                        PluginContext.Log.Info("Finally for CardInsert");
                    }

                }
            );
        }
        /// <summary>
        /// Only SCException is caught and logged here; any other exception from the operation
        /// reaches the caller.
        /// </summary>
        public void HandleOperation(Action operation)
        {
            try
            {
                operation();
            }
            catch (SCException e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }

        public void CardRemovedHandler(object sender, CardRemovedArgs args)
        {
            HandleOperation(
                delegate ()
                {
                    PluginContext.Log.InfoFormat("Card removed");
                }
            );
        }

        /// <summary>
        /// Button handler that obtains a card number, logs in and authorizes the card. It then
        /// shows the balance as a notification for NotifyTime seconds and prints it on a slip. If
        /// login or authorization doesn't report "true", it ends without a message. Any exception,
        /// including the unread-card one below, is logged and rethrown to the host.
        /// </summary>
        private void ShowBalance(IViewManager v, IReceiptPrinter printer, IProgressBar pb)
        {
            try
            {
                pb.ChangeMessage("Проверка баланса карты");
                // Cleared so that a number from an earlier check can't pass the empty test below.
                card = "";
                var reader = new SCReader();
                if (!Settings.Default.UseNativeCardReader)
                {
                    reader.EstablishContext();

                    pb.ChangeMessage("Приложите карту");
                    // Drops a read that came in after an earlier wait had ended.
                    sem.WaitOne(0);
                    // The handlers are attached before detection starts, so a card already lying on
                    // the reader reaches them.
                    reader.CardInserted += CardInsertedHandler;
                    reader.CardRemoved += CardRemovedHandler;
                    reader.RunCardDetection();
                    PluginContext.Log.InfoFormat("RunCardDetection");

                    PluginContext.Log.InfoFormat("Waiting for card");
                    // The wait ends on the timeout or on a successful read. On timeout the card
                    // stays empty, and the check below fails. Either way detection stops here.
                    sem.WaitOne(Settings.Default.CardTimeout);
                    reader.CardInserted -= CardInsertedHandler;
                    reader.CardRemoved -= CardRemovedHandler;
                    reader.StopCardDetection();
                    pb.ChangeMessage("Пожалуйста, не вынимайте карточку");
                }
                else
                {
                    // With the native reader, the host's popup supplies the card number. A null
                    // result, or one that isn't an ICardInputResult, leaves card empty.
                    var res = v.ShowInputPopup("Приложите карту", InputTypes.Card);
                    card = (res as ICardInputResult)?.FullCardTrack ?? "";
                }

                if(card == "")
                {
                    throw new PaymentActionFailedException("Карта не прочитана");
                }

                PluginContext.Log.InfoFormat("Login");

                var login = ZenreZaApi.Login(
                    Settings.Default.Login,
                    Settings.Default.Password,
                    Settings.Default.Id);
                PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", login?.success?.ToString() ?? "null", login?.description ?? "null");

                // success is compared as text, without regard to case; a null reply or field
                // simply skips the branch.
                if (login?.success?.ToLower() == "true")
                {
                    var token = login.token;
                    PluginContext.Log.InfoFormat("Card: {0}", card);
                    PluginContext.Log.InfoFormat("CardAutorization");
                    var cardAuthorization = ZenreZaApi.CardAuthorization(card, Settings.Default.Id, token);
                    PluginContext.Log.InfoFormat("Answer: {0}, description: {1}", cardAuthorization.success.ToString(), cardAuthorization.description);
                    if (cardAuthorization.success.ToLower() == "true")
                    {

                        PluginContext.Log.Info("Печатаем инфу о балансе");

                        PluginContext.Operations.AddNotificationMessage(string.Format("Остаток по карте: {0}р.", cardAuthorization.result.cash), "ZenreZa", new TimeSpan(0, 0, Settings.Default.NotifyTime));

                            // The slip shows the customer name and balance between lines of
                            // asterisks and goes to the printer the button handler was given.
                            var receiptSlip = new ReceiptSlip
                            {
                                Doc = new XElement(
                                    "doc",
                                    new XElement("line",
                                        new XAttribute(
                                            "symbols",
                                            "*"
                                        )
                                    ),
                                    new XElement("center", "ZenreZa"),
                                    new XElement("pair",
                                        new XAttribute(
                                            "left",
                                            "Клиент"
                                        ),
                                        new XAttribute(
                                            "right",
                                            cardAuthorization.result.customerName
                                        ),
                                        new XAttribute(
                                            "fit",
                                            "right"
                                        )
                                    ),
                                    new XElement("pair",
                                        new XAttribute(
                                            "left",
                                            "Остаток по карте"
                                        ),
                                        new XAttribute(
                                            "right",
                                            cardAuthorization.result.cash
                                        ),
                                        new XAttribute(
                                            "fit",
                                            "right"
                                        )
                                    ),
                                    new XElement("line",
                                        new XAttribute(
                                            "symbols",
                                            "*"
                                        )
                                    )
                                )
                            };
                            printer.Print(receiptSlip);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Called by the one-minute timer. For each stored bonus item with a non-empty Card, it
        /// logs in again and sends the Card text, with backslashes removed, to SellSimply. Only a
        /// reply whose success is "true" marks the order as processed with flag 1; a failed login
        /// or sale leaves the item unmarked and logs nothing.
        /// </summary>
        public void ProcessOffline()
        {
            foreach(var item in Storage.StorageManager.Instance.GetAllBonusItems().Where(a => !string.IsNullOrEmpty(a.Card)))
            {
                var login = ZenreZaApi.Login(
                    Settings.Default.Login,
                    Settings.Default.Password,
                    Settings.Default.Id);
                if (login?.success?.ToLower() == "true")
                {
                    PluginContext.Log.Info("Offline process");
                    var res = ZenreZaApi.SellSimply(item.Card.Replace("\\", ""), login.token);
                    if (res?.success?.ToLower() == "true")
                    {
                        Storage.StorageManager.Instance.SetProcessed(item.OrderId, 1);
                    }
                }
            }


        }
        /// <summary>
        /// Menu-upload button handler. It builds a map from each active product's category to that
        /// category's active products, uploads the map with a fresh login token, and then tells the
        /// cashier one of three results: the upload failed, it succeeded, or it succeeded while
        /// some active products have no category and so were left out.
        /// </summary>
        private void RefreshDishTree(IViewManager v)
        {
            Dictionary<item, List<item>> dishTree = new Dictionary<item, List<item>>();
            try
            {
                var cats = PluginContext.Operations.GetAllProducts().Where(a => a.IsActive).Where(a => a.Category != null).Select(a => new item() { name = a.Category.Name, guid = a.Category.Id.ToString() }).ToList();
                foreach (var cat in cats)
                {
                    // Categories are matched by name, not by Id. The first category object seen
                    // for a name becomes the key, and products from every category sharing that
                    // name are listed under it.
                    if (dishTree.Where(a => a.Key.name == cat.name).Count() == 0)
                    {
                        List<item> items = PluginContext.Operations.GetAllProducts().Where(a => a.Category != null).Where(a => a.IsActive).Where(a => a.Category?.Name == cat.name).Select(a => new item() { name = a.Name, guid = a.Id.ToString() }).ToList();
                        dishTree.Add(cat, items);
                    }
                }

                var login = ZenreZaApi.Login(
                    Settings.Default.Login,
                    Settings.Default.Password,
                    Settings.Default.Id);
                var res = ZenreZaApi.UploadDishTree(Settings.Default.Id, login.token, dishTree);
                // If login failed, login or res may be null and this throws; the catch logs it and
                // tells the cashier.
                if (res.success.ToLower() != "true")
                {
                    PluginContext.Operations.AddNotificationMessage(string.Format("Ошибка при загрузке меню: {0}", res.description), "Ошибка", new TimeSpan(0, 0, Settings.Default.NotifyTime));
                    PluginContext.Log.Info(res.description);
                }
                else if (PluginContext.Operations.GetAllProducts().Where(a => a.IsActive).Where(a => a.Category == null).Count() != 0)
                {
                    PluginContext.Operations.AddNotificationMessage(string.Format("Меню успешно загружено: {0}. Но есть блюда без категории.", res.description), "Успех", new TimeSpan(0, 0, Settings.Default.NotifyTime));
                    PluginContext.Log.Info("Блюда без категории: " + PluginContext.Operations.GetAllProducts().Where(a => a.IsActive).Where(a => a.Category == null).Select(a => a.Name).Aggregate((a, b) => a = a + b + ", "));
                }
                else
                {
                    PluginContext.Operations.AddNotificationMessage(string.Format("Меню успешно загружено: {0}", res.description), "Успех", new TimeSpan(0, 0, Settings.Default.NotifyTime));
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                PluginContext.Operations.AddNotificationMessage(string.Format("Ошибка при загрузке меню: {0}", ex.Message), "Ошибка", new TimeSpan(0, 0, Settings.Default.NotifyTime));
            }
        }



        /// <summary>
        /// Set once the plug-in has started its own UI dispatcher, the only one it shuts down.
        /// </summary>
        private static bool uiDispatcherStarted;

        /// <summary>
        /// Reuses an existing WPF Application if there is one, leaving uiDispatcherStarted false so
        /// that Dispose won't shut it down. Otherwise it starts one on its own STA thread, as WPF
        /// requires, and blocks until Startup fires, so Application.Current is ready when the
        /// constructor continues.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // Explicit shutdown mode keeps the application and its dispatcher running with
                    // no windows open, until ShutdownUiDispatcher ends it.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiDispatcherStarted = true;

                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// InvokeShutdown makes Application.Run on the UI thread return, which lets that thread
        /// finish.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            // ReSharper disable once PossibleNullReferenceException
            Application.Current.Dispatcher.InvokeShutdown();
            // Waits for the dispatcher thread to end.
            Application.Current.Dispatcher.Thread.Join();
        }
    }
}
