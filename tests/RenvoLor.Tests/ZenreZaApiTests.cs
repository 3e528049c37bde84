/*
 * Tests the API client against a Loyalty test server. A login gives a token. With no server, Login
 * gives null while CardAuthorization throws. A sale made with no server hands back its request
 * body, which is resent later with a fresh token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Resto.Front.Api.RenvoLor;
using Resto.Front.Api.RenvoLor.Properties;
using Xunit;

namespace RenvoLor.Tests
{
    public class ZenreZaApiTests
    {
        private static readonly Settings Settings = Settings.Default;

        public ZenreZaApiTests()
        {
            // ZenreZaApi logs through the host's PluginContext.
            _ = Front.Host;
        }

        [Fact]
        public void LoginGivesAToken()
        {
            using (new Loyalty())
            {
                var login = ZenreZaApi.Login(Settings.Login, Settings.Password, Settings.Id);

                Assert.Equal("true", login.success);
                Assert.False(string.IsNullOrEmpty(login.token));
            }
        }

        [Fact]
        public void WithNoServerLoginReturnsNullWhileCardAuthorizationThrows()
        {
            Loyalty.Unreachable();

            Assert.Null(ZenreZaApi.Login(Settings.Login, Settings.Password, Settings.Id));
            // Login reports failure as null, but CardAuthorization lets the WebException through.
            Assert.Throws<WebException>(() => ZenreZaApi.CardAuthorization("1001", Settings.Id, "token"));
        }

        [Fact]
        public void ASaleMadeWithNoServerIsResentWithAFreshToken()
        {
            var guid = Guid.NewGuid().ToString();
            var items = new List<DishSell> { new DishSell { price = 10, category = "Напитки", name = "Чай", quantity = 2, guid = guid } };
            var total = new Dictionary<string, decimal> { { "cash", 20 }, { "points", 0 }, { "discount", 0 } };
            Loyalty.Unreachable();

            // The out value is the request body that failed to send; it still holds an empty
            // token.
            var offline = ZenreZaApi.SellSimply("1001", Settings.Id, items, total, "42", "", out var request);

            Assert.Null(offline);
            Assert.Contains("\"token\":\"\"", request);
            using (var server = new Loyalty())
            {
                // The server must know this dish guid by name before the resend.
                server.State.menu[guid] = "Чай";
                var token = ZenreZaApi.Login(Settings.Login, Settings.Password, Settings.Id).token;

                // This overload resends the kept request with the new token.
                var resent = ZenreZaApi.SellSimply(request, token);

                Assert.Equal("true", resent.success);
                // Taken is 20, the cash total of 2 × 10.
                Assert.Equal(20, server.State.sales["42"].taken);
                Assert.Equal(480, server.Card("1001").cash);
            }
        }
    }
}
