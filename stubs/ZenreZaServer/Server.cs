// Stand-in for the ZenreZa loyalty server, which cannot be had here: a small HTTP program on
// 127.0.0.1 that answers the six methods the plug-in posts as JSON, from its own state (accounts,
// cards, discount rules per category, the uploaded menu, sales by order number, issued tokens).
// Its starting data is data.json beside it. Run: mono ZenreZaServer.exe PORT [DATA.json]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenreZaServer
{
    public class Account
    {
        public string id { get; set; }
        public string login { get; set; }
        public string password { get; set; }
    }

    public class Card
    {
        public string number { get; set; }
        public decimal cash { get; set; }
        public decimal points { get; set; }
        public int discount { get; set; }
        public string customerName { get; set; }
        public string cardSecret { get; set; }
    }

    public class Category
    {
        public string category { get; set; }
        public string guid { get; set; }
    }

    public class Rule
    {
        public Category category { get; set; }
        public decimal discount { get; set; }
        public bool cash { get; set; }
        public bool points { get; set; }
    }

    /// <summary>What a sale took off a card, kept under its order number until it is returned.</summary>
    public class Sale
    {
        public string cardNumber { get; set; }
        public decimal taken { get; set; }
        public decimal points { get; set; }
    }

    public class State
    {
        public List<Account> accounts { get; set; } = new List<Account>();
        public List<Card> cards { get; set; } = new List<Card>();
        public List<Rule> rules { get; set; } = new List<Rule>();

        /// <summary>The uploaded dishes: name by guid.</summary>
        public Dictionary<string, string> menu { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Sale> sales { get; set; } = new Dictionary<string, Sale>();
        public HashSet<string> tokens { get; set; } = new HashSet<string>();

        public static State Load(string path)
        {
            return JsonConvert.DeserializeObject<State>(File.ReadAllText(path));
        }
    }

    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Server(int port, State state)
        {
            State = state;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public State State { get; }

        public static void Main(string[] args)
        {
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (var server = new Server(int.Parse(args[0]), State.Load(data)))
            {
                server.Start();
                Console.WriteLine("ZenreZa server stand-in on http://127.0.0.1:{0}/iiko", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    var request = JObject.Parse(reader.ReadToEnd());
                    lock (State)
                        answer = Answer(request).ToString(Formatting.None);
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(JObject request)
        {
            var method = (string)request["method"];
            var id = (string)request["id"];
            var p = (JObject)request["params"] ?? new JObject();
            if (method == "Login")
            {
                if (!State.accounts.Any(a => a.id == id && a.login == (string)p["login"] && a.password == (string)p["password"]))
                    return Refuse(id, "Wrong login or password");
                var token = Guid.NewGuid().ToString("N");
                State.tokens.Add(token);
                var login = Accept(id, "Logged in");
                login["token"] = token;
                return login;
            }
            if (!State.tokens.Contains((string)request["token"] ?? ""))
                return Refuse(id, "Not logged in");
            switch (method)
            {
                case "CardAuthorization":
                    return CardAuthorization(id, (string)p["cardNumber"]);
                case "GetSellSimplyRules":
                    var guids = p["items"].Select(i => (string)i["guid"]).ToList();
                    var rules = Accept(id, "Rules");
                    rules["rules"] = JArray.FromObject(State.rules.Where(r => guids.Contains(r.category.guid)));
                    return rules;
                case "UploadDishTree":
                    var dishes = (JArray)p["dishes"];
                    State.menu = dishes.SelectMany(d => d["items"]).ToDictionary(i => (string)i["guid"], i => (string)i["name"]);
                    return Accept(id, string.Format("Uploaded {0} categories, {1} dishes", dishes.Count, State.menu.Count));
                case "SellSimply":
                    return SellSimply(id, p);
                case "ReturnSellSimply":
                    var orderNo = (string)p["orderNo"];
                    if (!State.sales.TryGetValue(orderNo, out var sale))
                        return Refuse(id, string.Format("Order {0} not found", orderNo));
                    var sold = State.cards.First(c => c.number == sale.cardNumber);
                    sold.cash += sale.taken;
                    sold.points += sale.points;
                    State.sales.Remove(orderNo);
                    return Accept(id, string.Format("Order {0} returned", orderNo));
                default:
                    return Refuse(id, "Unknown method " + method);
            }
        }

        private JObject CardAuthorization(string id, string cardNumber)
        {
            var card = State.cards.FirstOrDefault(c => c.number == cardNumber);
            if (card == null)
                return Refuse(id, string.Format("Card {0} not found", cardNumber));
            var answer = Accept(id, "Card found");
            answer["result"] = new JObject
            {
                ["cardSecret"] = card.cardSecret,
                ["points"] = card.points.ToString(CultureInfo.InvariantCulture),
                ["cash"] = card.cash.ToString(CultureInfo.InvariantCulture),
                ["discount"] = card.discount.ToString(CultureInfo.InvariantCulture),
                ["customerName"] = card.customerName
            };
            return answer;
        }

        /// <summary>
        /// Takes the deposit part of a sale, its cash less its discount, and the points paid off the card.
        /// </summary>
        private JObject SellSimply(string id, JObject p)
        {
            var missing = p["items"].FirstOrDefault(i => !State.menu.ContainsKey((string)i["guid"]));
            if (missing != null)
                return Refuse(id, string.Format("Item {0} with GUID {1} not found", missing["name"], missing["guid"]));
            var card = State.cards.FirstOrDefault(c => c.number == (string)p["cardNumber"]);
            if (card == null)
                return Refuse(id, string.Format("Card {0} not found", p["cardNumber"]));
            var orderNo = (string)p["orderNo"];
            if (State.sales.ContainsKey(orderNo))
                return Refuse(id, string.Format("Order {0} already sold", orderNo));
            var taken = (decimal)p["total"]["cash"] - (decimal)p["total"]["discount"];
            var points = (decimal)p["total"]["points"];
            if (card.cash < taken || card.points < points)
                return Refuse(id, "Not enough money or points on the card");
            card.cash -= taken;
            card.points -= points;
            State.sales[orderNo] = new Sale { cardNumber = card.number, taken = taken, points = points };
            return Accept(id, string.Format("Order {0} sold", orderNo));
        }

        private static JObject Accept(string id, string description)
        {
            return new JObject { ["success"] = "true", ["id"] = id, ["description"] = description };
        }

        private static JObject Refuse(string id, string description)
        {
            return new JObject { ["success"] = "false", ["id"] = id, ["description"] = description };
        }
    }
}
