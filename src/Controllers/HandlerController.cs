/*
 * Receives Bitrix24 event webhooks and acts only on ONEXTERNALCALLSTART, which places the
 * requested outbound call through RanCom. The call path rewrites the number by the replacement
 * rules and fetches the Bitrix24 user to get their inner extension. It then finds the open line
 * for that extension, records the request in the dictionary shared with RanComConnector, and
 * dials. A missing extension finishes the call in Bitrix24 with a failure status; other failures
 * are only logged.
 */
using Brimero.Models;
using Brimero.Models.Backend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brimero.Controllers
{
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once InconsistentNaming
    public class HandlerController : Controller
    {
        private Settings settings;

        // ReSharper disable once UnusedMember.Global
        [HttpPost]
        public void Index(HandlerModel handlerModel)
        {
            try
            {
                if (handlerModel == null)
                {
                    throw new Exception("handlerModel is null");
                }

                if (handlerModel.@event != null && handlerModel.@event.Equals("ONEXTERNALCALLSTART"))
                {
                    // This must be set before the call path runs, because ChangePhoneByRules and
                    // GetUserInformationByIdAsync read this field, not the local settings inside
                    // IncomeCallFromBitrix24Async.
                    settings = Settings.GetInstance();
                    try
                    {
                        IncomeCallFromBitrix24Async(handlerModel);
                    }
                    catch (UserPhoneNotFoundInBitrix e)
                    {
                        Output.WriteLine("У пользователя не указан телефон в Битрикс 24 с которого мы могли бы совершить звонок на номер " + e.model.PHONE_NUMBER);
                        // Closes the external call in Bitrix24 with a failure reason and code
                        // VISTATUS503, authorised with the token from settings rather than the
                        // event's.
                        Dictionary<string, string> param = new Dictionary<string, string>()
                        {
                            {"USER_ID",e.model.USER_ID.ToString() },
                            {"USER_PHONE_INNER",e.model.PHONE_NUMBER },
                            {"CALL_ID",e.model.CALL_ID },
                            {"FAILED_REASON",$"У пользователя не указан телефон в Битрикс 24 с которого мы могли бы совершить звонок"},
                            {"STATUS_CODE","VISTATUS503"},
                            {"auth", Utils.GetAccessTokenInfo(settings)}
                        };

                        string urlFinish = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.finish.json", param);
                        Utils.GetStringFromUrl(urlFinish);
                    }
                    catch (UserNotFoundInBitrix e)
                    {
                        Output.WriteLine("Пользователь с телефоном " + e.phoneInner + " не найден в Битрикс 24, нет возможности зарегистрировать звонок");
                    }
                    catch (Exception e)
                    {
                        Output.WriteLine("Exception: " + e.Message + "\n" + e.StackTrace);
                    }
                }                
            }
            catch (Exception exception)
            {
                Output.WriteLine(exception.Message + "\n" + exception.StackTrace);
            }
        }

        public void IncomeCallFromBitrix24Async(HandlerModel handlerModel)
        {
            Settings settings = Settings.GetInstance();
            RanComController rancom = RanComController.GetInstance(settings);

            // With no open lines the method just logs and returns, so Bitrix24 is not told the
            // call failed.
            if (rancom.openedLines.Count == 0)
            {
                Output.WriteLine("Линии не подключены, невозможно совершать звонки");
            }
            else
            {
                handlerModel.data.PHONE_NUMBER = ChangePhoneByRules(handlerModel.data.PHONE_NUMBER);

                UserGetBitrix24Model userData = GetUserInformationByIdAsync(handlerModel);
                // The extension is 0 when the user record has no UF_PHONE_INNER or the result is
                // empty, since the model keeps its default. The throw lets Index finish the call
                // in Bitrix24.
                if (userData.UF_PHONE_INNER == 0)
                    throw new UserPhoneNotFoundInBitrix(new TelephonyRequestModel { CALL_ID = handlerModel.data.CALL_ID, USER_ID = handlerModel.data.USER_ID, PHONE_NUMBER = handlerModel.data.PHONE_NUMBER });


                //Берём желаемую очередь из списка открытых в программе
                var line = rancom.GetLineDataFromPhone(userData.UF_PHONE_INNER);
                if (line.Key > 0)
                {
                    //поиск нежеланного исходящего звонка, иначе он повиснет в терминале навсегда
                    if (incomingCallsFromBitrix.ContainsKey(handlerModel.data.PHONE_NUMBER))
                    {
                        // Remove comes before Add because Dictionary.Add throws on an existing
                        // key, so a newer request for the same number replaces the older entry.
                        incomingCallsFromBitrix.Remove(handlerModel.data.PHONE_NUMBER);
                    }
                    incomingCallsFromBitrix.Add(handlerModel.data.PHONE_NUMBER, handlerModel.data);

                    rancom.GetRanCom().Dial2(line.Key, handlerModel.data.PHONE_NUMBER);

                    Output.WriteLine(String.Format("Incoming call from Bitrix24 from {0} to {1}", userData.UF_PHONE_INNER, handlerModel.data.PHONE_NUMBER));
                }
                else
                {
                    Output.WriteLine(String.Format("ERROR Incoming call from Bitrix24: From {0} to {1} (Line not registered?)", userData.UF_PHONE_INNER, handlerModel.data.PHONE_NUMBER));
                }
            }
        }

        /// <summary>
        /// The first rule with a non-blank Min wins if Min is at most the phone length and Start is
        /// a prefix of the number. That prefix becomes Replace, with ExternalLineDigit in front if
        /// ExternalLine is set. Example: Start "+7", Replace "8", Min "11", ExternalLineDigit "9"
        /// turns "+79001234567" into "989001234567". A non-numeric Min makes int.Parse throw.
        /// </summary>
        private string ChangePhoneByRules(string phone)
        {
            bool appliedRule = false;
            foreach (var rule in settings.PhoneReplacingRules)
            {
                if (string.IsNullOrWhiteSpace(rule.Min))
                    continue;

                int Min = int.Parse(rule.Min);

                if (phone.Length >= Min && phone.StartsWith(rule.Start, StringComparison.Ordinal))
                {
                    phone = rule.Replace + phone.Remove(0, rule.Start.Length);
                    if (rule.ExternalLine)
                    {
                        phone = settings.ExternalLineDigit + phone;
                    }
                    appliedRule = true;
                    break;
                }
            }
            // With no rule applied, a number longer than InnerPhoneLength still gets
            // ExternalLineDigit, while shorter ones stay as typed.
            if (!appliedRule && phone.Length > settings.InnerPhoneLength)
            {
                phone = settings.ExternalLineDigit + phone;
            }

            return phone;
        }

        /// <summary>
        /// Queries user.get with the event's own access token. Any failure becomes a generic
        /// exception naming the user ID, which Index logs.
        /// </summary>
        private UserGetBitrix24Model GetUserInformationByIdAsync(HandlerModel handler)
        {
            try
            {
                Dictionary<string, string> param = new Dictionary<string, string>()
                {
                    {"ID",handler.data.USER_ID.ToString() },
                    {"auth",handler.auth.access_token }
                };

                return Utils.GetDataFromUrl(settings.GetDomainBitrix24(), "user.get.json", param);
            }
            catch
            {
                throw new Exception(string.Format("We could not get information for user with ID {0}", handler.data.USER_ID));
            }
        }

        /// <summary>
        /// This is the same dictionary instance as RanComConnector.incomingCallsFromBitrix, so
        /// entries added here are visible to that class.
        /// </summary>
        private Dictionary<string, HandlerModelData> incomingCallsFromBitrix = RanComConnector.incomingCallsFromBitrix;
    }
}
