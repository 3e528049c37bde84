/*
 * Sends JSON calls to the address in Settings.Default.Path, one POST per method, and turns each
 * reply into a Response. Every method builds a Request with module iiko, the method name and the
 * caller's id, serializes and logs it, posts it through a new WebClientEx and deserializes the
 * reply. All clients share the static cookie container, so cookies from the Login reply go out on
 * later calls. On failure, Login and both SellSimply overloads log the error and return null,
 * while the other methods log it and rethrow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.RenvoLor.Properties;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.RenvoLor
{
	public static class ZenreZaApi
	{
		/// <summary>
		/// Lives for the whole process and is shared by every call, so it keeps the session cookies
		/// between calls.
		/// </summary>
		private static CookieContainer _container = new CookieContainer();

		public static Response Login(string login, string password, string id)
		{
			try
			{
				// This request carries no token, unlike the other methods, which each take a token
				// as a parameter.
				var request = new Request
				{
					id = id,
					method = "Login",
					module = "iiko",
					@params = new Dictionary<string, object>
					{
						{
							"login",
							login
						},
						{
							"password",
							password
						}
					}
				};
				var sb = new StringBuilder();
				var jsonSerializer = new JsonSerializer();
				jsonSerializer.Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				var requestText = sb.ToString();
				// Only the login name is logged here rather than the full request, so the password
				// does not reach the log.
				PluginContext.Log.Info("Request: Login " + login);
				// A new client per call still keeps the session, because the shared container
				// holds the cookies, not the client.
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				return responseText == null ? null : jsonSerializer.Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
			}
			catch (Exception ex)
			{
				// Any failure, including a network or JSON error, yields null rather than an
				// exception, so callers must check for null.
				PluginContext.Log.Error(ex.Message);
				return null;
			}
		}

		public static Response CardAuthorization(string cardNumber, string id, string token)
		{
			Response result;
			try
			{
				var request = new Request
				{
					method = "CardAuthorization",
					module = "iiko",
					id = id,
					token = token,
					@params = new Dictionary<string, object>
					{
						{
							"cardNumber",
							cardNumber
						}
					}
				};
				var sb = new StringBuilder();
				new JsonSerializer().Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				var requestText = sb.ToString();
				PluginContext.Log.Info("Request: " + requestText);
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				result = responseText != null ? JsonConvert.DeserializeObject<Response>(responseText) : null;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.Message);
				// The error is logged and then rethrown, so the caller still sees the original
				// exception.
				throw;
			}
			return result;
		}

		public static Response UploadDishTree(string id, string token, Dictionary<item, List<item>> items)
		{
			Response result;
			try
			{
				var request = new Request
				{
					method = "UploadDishTree",
					module = "iiko",
					id = id,
					token = token,
					@params = new Dictionary<string, object>()
				};
				// Each dictionary pair becomes one Dish, with the key as its category and the
				// value list as its items; an empty dictionary sends an empty dishes array.
				var list = new List<Dish>();
				foreach (var pair in items)
				{
					list.Add(new Dish
					{
						category = pair.Key,
						items = pair.Value.ToArray()
					});
				}
				// The whole list goes under the key dishes, so the JSON carries params.dishes as
				// an array of category and items objects.
				request.@params.Add("dishes", list);
				var sb = new StringBuilder();
				var jsonSerializer = new JsonSerializer();
				jsonSerializer.Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				var requestText = sb.ToString();
				PluginContext.Log.Info("Request: " + requestText);
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				result = responseText == null ? null : jsonSerializer.Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.Message);
				throw;
			}
			return result;
		}

		public static Response GetSellSimplyRules(string cardNumber, string id, List<DishCategory> items, string token)
		{
			Response result;
			try
			{
				// items is serialized as an array of category and guid objects taken straight from
				// the DishCategory list.
				var request = new Request
				{
					method = "GetSellSimplyRules",
					module = "iiko",
					id = id,
					token = token,
					@params = new Dictionary<string, object>
					{
						{
							"cardNumber",
							cardNumber
						},
						{
							"items",
							items
						}
					}
				};
				var sb = new StringBuilder();
				var jsonSerializer = new JsonSerializer();
				jsonSerializer.Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				var requestText = sb.ToString();
				PluginContext.Log.Info("Request: " + requestText);
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				result = responseText == null ? null : jsonSerializer.Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.Message);
				throw;
			}
			return result;
		}

		/// <summary>
		/// Takes request JSON that is already built, such as the text the other overload hands back
		/// through request_text, and posts it with a token filled in.
		/// </summary>
		public static Response SellSimply(string request, string token)
		{
			Response result;
			try
			{
				new JsonSerializer().Deserialize<Request>(new JsonTextReader(new StringReader(request)));
				PluginContext.Log.InfoFormat("Request was {0}", request);
				// Only the exact text "token":"" is replaced, so a request built with an empty
				// token gets the new one: {"token":""} becomes {"token":"abc"} for token abc. A
				// token already filled in, or one written with spaces around the colon, is sent
				// unchanged.
				var requestText = request.Replace("\"token\":\"\"", string.Format("\"token\":\"{0}\"", token));
				PluginContext.Log.Info("Request: " + requestText);
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				// A null reply is neither logged nor parsed.
				if (responseText == null)
				{
					result = null;
				}
				else
				{
					PluginContext.Log.Info("Response: " + responseText);
					result = new JsonSerializer().Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
				}
			}
			catch (Exception ex)
			{
				// Errors of any kind come back as null, as in Login.
				PluginContext.Log.Error(ex.Message);
				result = null;
			}
			return result;
		}

		/// <summary>
		/// total is serialized as a JSON object keyed by its dictionary keys, and orderNum goes
		/// under the key orderNo.
		/// </summary>
		public static Response SellSimply(string cardNumber, string id, List<DishSell> items, Dictionary<string, decimal> total, string orderNum, string token, out string request_text)
		{
			string requestText = "";
			Response result;
			try
			{
				var request = new Request
				{
					method = "SellSimply",
					module = "iiko",
					id = id,
					token = token,
					@params = new Dictionary<string, object>
					{
						{
							"cardNumber",
							cardNumber
						},
						{
							"items",
							items
						},
						{
							"total",
							total
						},
						{
							"orderNo",
							orderNum
						}
					}
				};
				var sb = new StringBuilder();
				var jsonSerializer = new JsonSerializer();
				jsonSerializer.Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				requestText = sb.ToString();
				PluginContext.Log.Info("Request: " + requestText);
				// Set before the upload, so the caller still gets the sent JSON when the POST or
				// the reply parsing fails; the catch assigns the same value again.
				request_text = requestText;
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				result = responseText == null ? null : jsonSerializer.Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.Message);
				// If serialization itself failed, requestText is still empty here, so an empty string
				// comes back as the request text.
				request_text = requestText;
				result = null;
			}
			return result;
		}

		public static Response ReturnSellSimply(string cardNumber, string id, List<DishReturnSell> items, string orderNum, string token)
		{
			Response result;
			try
			{
				// Sends only the items and the order number; no prices or total go out, unlike
				// SellSimply.
				var request = new Request
				{
					method = "ReturnSellSimply",
					module = "iiko",
					id = id,
					token = token,
					@params = new Dictionary<string, object>
					{
						{
							"cardNumber",
							cardNumber
						},
						{
							"items",
							items
						},
						{
							"orderNo",
							orderNum
						}
					}
				};
				var sb = new StringBuilder();
				var jsonSerializer = new JsonSerializer();
				jsonSerializer.Serialize(new JsonTextWriter(new StringWriter(sb)), request);
				var requestText = sb.ToString();
				PluginContext.Log.Info("Request: " + requestText);
				var webClientEx = new WebClientEx(ZenreZaApi._container)
				{
					Encoding = Encoding.UTF8
				};
				var responseText = webClientEx.UploadString(Settings.Default.Path, "POST", requestText);
				PluginContext.Log.Info("Response: " + responseText);
				result = responseText == null ? null : jsonSerializer.Deserialize<Response>(new JsonTextReader(new StringReader(responseText)));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.Message);
				// Logged and rethrown, as in CardAuthorization.
				throw;
			}
			return result;
		}
	}
}
