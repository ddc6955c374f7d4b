using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimero.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using Brimero.Models.Backend;

namespace Brimero
{
    static class Utils
    {
        public static readonly HttpClient Client = new HttpClient();

        public static bool IsConnected = true;

        private static Timer checkConnectTimer;

        //сериализует в json объект переданный в args
        public static string ToJson<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        public static TelephonyRequestModel GetTelephonyModelFromRequest(string content)
        {
            JObject Bitrix_Request = JObject.Parse(content);
            var Bitrix_Request_Model = Bitrix_Request["data"].ToObject<TelephonyRequestModel>();
            // Keeps every digit, e.g. "+7 (495) 123" becomes "7495123"; a number with no digits
            // becomes an empty string.
            Bitrix_Request_Model.PHONE_NUMBER = Regex.Replace(Bitrix_Request_Model.PHONE_NUMBER, @"\D", "");
            return Bitrix_Request_Model;
        }

        /// <summary>
        /// быстрая проверка соединения с адресом
        /// кидает исключение если проблемы с подключением
        /// </summary>
        public static async Task<int> CheckConnectAsyncRequest(string address)
        {
            // Any failure, including timeouts, is rethrown as a plain Exception with only the
            // message, and the original type and stack are lost.
            try
            {
                HttpResponseMessage result = await Client.GetAsync(address);
                return (int)result.StatusCode;
            }
            catch (System.Net.WebException ex)
            {
                throw new Exception(ex.Message);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public static string GetStringUrl(string address, string metod, Dictionary<string, string> parameters)
        {
            // Keys and values are joined as they are, without URL encoding, so callers must pass
            // values that are already encoded.
            return string.Format(address + "/rest/" + metod + "?{0}", string.Join("&", parameters.Select(kvp => kvp.Key + "=" + kvp.Value)));
        }

        public static string GetStringUrl(string address, string metod, string parameters)
        {
            return string.Format(address + "/rest/" + metod + "?{0}", parameters);
        }

        public static UserGetBitrix24Model GetDataFromUrl(string address, string metod, Dictionary<string, string> filter)
        {
            string getUsersUrl = GetStringUrl(address, metod, filter);
            string content = GetStringFromUrl(getUsersUrl);
            return new UserGetBitrix24Model(content);
        }

        /// <summary>
        /// The timer is held in a static field, so it keeps firing for as long as the application
        /// runs. The callback fires at once and then every intervalSeconds; runs can overlap if a
        /// request takes longer than the interval.
        /// </summary>
        public static void CheckIntervalConnect(string address, int intervalSeconds, Action callBack)
        {
            TimeSpan delay = TimeSpan.Zero;
            // интервал = intervalSeconds
            TimeSpan interval = TimeSpan.FromSeconds(intervalSeconds);
            checkConnectTimer = new Timer(async delegate {
                try
                {
                    int statusCode = await Utils.CheckConnectAsyncRequest(address);
                    // Only status 200 restores the connected state; any other status that does not
                    // throw leaves it unchanged and still runs the callback while connected.
                    if (statusCode == 200 && !IsConnected)
                    {
                        IsConnected = true;
                        Output.WriteLine($"\nConnect to Bitrix24 resumed!\n");
                    }
                    if (IsConnected)
                        callBack();
                } catch (Exception e)
                {
                    if (IsConnected)
                    {
                        IsConnected = false;
                        Output.WriteLine($"\nDisconnected from Bitrix24: {e.Message}. We will connect to server {address} in background every {intervalSeconds} second(s)...\n");
                    }
                }
            }, null, delay, interval);
        }

        public static string GetStringFromUrl(string url)
        {
            try
            {
                var getTask = Client.GetStringAsync(url);
                getTask.Wait();
                return getTask.Result;
            }
            catch (AggregateException  ex)
            {
                // The inner exception is indexed before the count check, so an AggregateException
                // with no inner exceptions would throw IndexOutOfRange here.
                Output.WriteLine("reguest:" + (url == null ? null : url.Split('?')[0]) + "\nerror:" + ex.InnerExceptions[0].Message + "\ntrace:" + ex.InnerExceptions[0].StackTrace);
                if (ex.InnerExceptions.Count > 0)
                {
                    throw ex.InnerExceptions[0];
                }
                throw;
            }
        }

        /// <summary>
        /// True when a request got no answer, as when the portal can't be reached: HttpClient then
        /// throws an HttpRequestException with the cause inside, while an answer with an error
        /// status gives one without.
        /// </summary>
        public static bool GotNoAnswer(Exception ex)
        {
            return ex is HttpRequestException && ex.InnerException != null;
        }

        /// <summary>
        /// Asks the portal whether the access token is a portal administrator's.
        /// </summary>
        public static bool IsPortalAdmin(Settings settings, string auth)
        {
            string result = GetStringFromUrl(GetStringUrl(settings.GetDomainBitrix24(), "user.admin.json", "auth=" + auth));
            return JsonConvert.DeserializeObject<AdminResponseModel>(result).result;
        }

        public static void DoPost(string url, Dictionary<string, string> values, string accessToken)
        {
            try
            {
                // The header goes on this request only, not on the shared HttpClient, so no later
                // request carries the token.
                var content = new StringContent(JsonConvert.SerializeObject(values), Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var responsePostTask = Client.SendAsync(request);
                responsePostTask.Wait();
                var responsePos = responsePostTask.Result;
                // Non-success status codes are only logged; they do not throw.
                Output.WriteLine("response:" + (int)responsePos.StatusCode);
            }
            catch (Exception ex)
            {
                Output.WriteLine(ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        public static string GetAccessTokenInfo(Settings settings)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            /* A new access_token issued several minutes before expiration */
            if (now < Convert.ToUInt32(settings.GetAccessTokenInfo()["accessTokenExpireDate"]))
            {
                return settings.GetAccessTokenInfo()["accessTokenInfo"];
            }
            else
            if (now > Convert.ToUInt32(settings.GetAccessTokenInfo()["refreshTokenExpireDate"]))
            {
                throw new Exception("срок действия refreshToken истек, обновите приложение");
            }

            string url = "https://oauth.bitrix.info/oauth/token/?grant_type=refresh_token&client_id=" + settings.GetAppKey() + "&client_secret=" + settings.GetAppSecretKey() + "&refresh_token=" + settings.GetAccessTokenInfo()["refreshTokenInfo"];
            string response = GetStringFromUrl(url);
            AccessTokenInfoModel model = new AccessTokenInfoModel(response);
            /* A new access_token issued */
            var values = new Dictionary<string, string> {
                { "accessTokenInfo", model.AccessTokenInfo},
                { "accessTokenExpireDate", (now + model.ExpiresIn - TimeSpan.FromMinutes(10).TotalSeconds).ToString()},
                /* Time of Birth + 28 days - 10 minutes */
                { "refreshTokenInfo", model.RefreshTokenInfo},
                { "refreshTokenExpireDate", (now + TimeSpan.FromDays(28).TotalSeconds - TimeSpan.FromMinutes(10).TotalSeconds).ToString()}
            };
            Output.WriteLine(
                "Success update access token" +
                "\nnow:" + now
            );
            // In-memory settings are updated before the database save, so if SaveAccessTokenInfo
            // throws, memory still holds the new token.
            settings.SetAccessTokenInfo(values);
            DBController.GetInstance(settings).SaveAccessTokenInfo(values);
            return settings.GetAccessTokenInfo()["accessTokenInfo"];
        }
    }
}
