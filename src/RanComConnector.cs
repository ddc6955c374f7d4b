/*
 * Turns call-state events from the PBX controller into register, show, finish and hide requests
 * against the portal's telephony.externalcall REST methods. RanComCallStateChanged2 dispatches by
 * state: ringing and dialing register the call as incoming or outgoing, connected records when the
 * call was answered, and idle finishes it. The methods share ranComCtrl's newCalls, opened and
 * connected collections and the local registeredCalls map keyed by the remote number, and
 * FinishCall clears them at the end of each leg. While Utils.IsConnected is false, starts and
 * finishes go to the local database instead, and SendNotSendedCallsToBitrix24 later replays them
 * in stored order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web;
using Brimero.Models;
using Brimero.Models.Backend;

namespace Brimero
{
    internal partial class RanComConnector
    {
        /// <summary>
        /// Type tag stored with each queued row. Incoming is 1, so Outgoing is 2 and Finish is 3;
        /// these differ from the type codes of RegisterCallToBitrix24, where 1 is outgoing and 2
        /// incoming. The replay reads the tag back with Enum.Parse, which takes either the name or
        /// the number.
        /// </summary>
        public enum CallTypes
        {
            Incoming=1,
            Outgoing,
            Finish
        }

        /// <summary>
        /// Shared instance that holds the offline queue and also queries the external database for
        /// call recordings.
        /// </summary>
        private readonly DBController dbController;

        /// <summary>
        /// Source of the PBX connection, the opened lines and the per-call newCalls, opened and
        /// connected collections that every handler here reads and changes.
        /// </summary>
        private RanComController ranComCtrl;

        /// <summary>
        /// Keyed by the called number after ChangePhoneByRules and filled by HandlerController.
        /// FinishCall hides the card of the user named here and then removes the entry, so each
        /// entry is used for at most one finished call.
        /// </summary>
        public static Dictionary<string, HandlerModelData> incomingCallsFromBitrix = new Dictionary<string, HandlerModelData>();

        /// <summary>
        /// The instance made here is replaced in the constructor by Settings.GetInstance, so every
        /// member reads the shared settings.
        /// </summary>
        private readonly Settings settings = new Settings();
        private readonly HttpController http = new HttpController();
        /// <summary>
        /// Portal registrations keyed by the PHONE_NUMBER that was sent: the called number for an
        /// outgoing call and the caller for an incoming one, or "0" when that number was empty.
        /// Only the first registration per number is stored; DeleteRegisteredCall removes it when
        /// the call finishes.
        /// </summary>
        private readonly Dictionary<string, TelephonyExternalCallRegisterResponseModel> registeredCalls = new Dictionary<string, TelephonyExternalCallRegisterResponseModel>();

        /// <summary>
        /// Loads the shared settings and database controller, then turns file logging on or off
        /// from the saveToLog setting.
        /// </summary>
        public RanComConnector()
        {
            settings = Settings.GetInstance();
            dbController = DBController.GetInstance(settings);
            Output.saveToLog(settings.saveToLog);
        }

        public void Start()
        {
            InitController();
        }

        /// <summary>
        /// Closes the database first, then the PBX lines, then the PBX connection.
        /// </summary>
        public void Stop()
        {
            dbController.Close();
            ranComCtrl.CloseLines();
            ranComCtrl.Disconnect();
        }

        /// <summary>
        /// Rewrites a number by the first rule whose Start prefix it has and whose Min length it
        /// reaches. Example: a rule Start "8", Replace "7", Min "11" turns "89001234567" into
        /// "79001234567", and with ExternalLine set the external line digit is put in front as
        /// well. When no rule matched, a number longer than InnerPhoneLength still gets the digit:
        /// with InnerPhoneLength 3, "5551234" gets it and "101" is returned as it is.
        /// </summary>
        private string ChangePhoneByRules(string phone)
        {
            bool needAddExternalLine = false;
            foreach (var rule in settings.PhoneReplacingRules)
            {
                // A rule with a blank Min is skipped, so it can never match.
                if (string.IsNullOrWhiteSpace (rule.Min))continue;
                var min = int.Parse(rule.Min);
                // A phone shorter than rule.Start does not start with it, whatever Min is.
                if (phone.Length >= min && phone.StartsWith(rule.Start, StringComparison.Ordinal))
                {
                    // Only the matched prefix is replaced; the rest of the number is kept.
                    phone = rule.Replace + phone.Remove(0, rule.Start.Length);
                    if (rule.ExternalLine)
                    {
                        phone = settings.ExternalLineDigit  + phone;
                    }

                    // Set for every matched rule, with or without ExternalLine, so the length
                    // check below never adds the digit a second time.
                    needAddExternalLine = true;
                    break;
                }
            }

            if (!needAddExternalLine && phone.Length > settings.InnerPhoneLength)
            {
                phone = settings.ExternalLineDigit + phone;
            }

            
            return phone;
        }

        /// <summary>
        /// Handles a new call on a line in ACD mode while redirection is enabled. It records the
        /// leg as incoming (type 2), asks DoRedirect to send it to the CRM owner of the caller, and
        /// then takes the leg out of newCalls again. RanComStateRinging skips exactly these lines,
        /// so such calls are not registered in the portal from here.
        /// </summary>
        private void RanComNewCall2(int lineId, int callId)
        {
            try
            {
                var lineNumber = ranComCtrl.openedLines[lineId];
                var callInfo = ranComCtrl.GetRanCom().GetCallInfo2(callId);
                if (!string.IsNullOrEmpty(callInfo.CalledId) && settings.NeedRedirect && ranComCtrl.GetLineIdACDModeList().Any() && ranComCtrl.GetLineIdACDModeList().Contains(lineId))
                {
                    ranComCtrl.AddToNewCalls(callInfo.CalledId, callInfo.CallerId, callId, lineId, 2, callInfo.DDINumber, callInfo.DDIName, callInfo.CO);

                    var newCallModel = ranComCtrl.GetNewCallDataFromLineId(callInfo.CalledId, lineId);
                    DoRedirect(ref newCallModel);
                    // The redirected leg is removed from its number's list, and the list itself is
                    // removed once empty, so it is not counted as a parallel leg when FinishCall
                    // checks the count.
                    ranComCtrl.newCalls[newCallModel.CalledId].Remove(newCallModel);
                    if (ranComCtrl.newCalls[newCallModel.CalledId].Count == 0)
                    {
                        ranComCtrl.newCalls.Remove(newCallModel.CalledId);
                    }

                    Output.WriteLine(
                        $"Event ranCom_NewCall2:\t\t\t{callInfo.CallerIdName} [{callInfo.CallerId}],\tcallId: {callId},\tlineId: {lineId} [{lineNumber}],\tcalledId: {callInfo.CalledId}");
                }
            }
            catch (UserPhoneNotFoundInBitrix ex)
            {
                // Logs that the portal has no user with this inner phone.
                Output.WriteLine("Не найден пользователь с телефоном " + ex.PHONE_NUMBER+" в Битрикс 24");
            }
            catch (UserNotFoundInBitrix ex)
            {
                // Logs that the portal user for this inner number was not found, so the call could
                // not be registered.
                Output.WriteLine("Пользователь с телефоном " + ex.phoneInner + " не найден в Битрикс 24, нет возможности зарегистрировать звонок");
            }
            catch (Exception ex)
            {
                // A request that got no answer marks the portal as unreachable, so later calls are
                // queued to the local database until FinishCall sets the flag back.
                if (Utils.GotNoAnswer(ex)) Utils.IsConnected = false;  
                Output.WriteLine(ex.Message+":"+ex.StackTrace);
            }
        }



        /// <summary>
        /// Registers an incoming call when its line starts ringing. The condition is the reverse of
        /// RanComNewCall2: it holds when redirection is off, when there are no ACD lines, or when
        /// this line is not one of them, so each ringing line is handled by only one of the two
        /// methods.
        /// </summary>
        private void RanComStateRinging(int lineId, int callId)
        {
            try
            {
                var lineNumber = ranComCtrl.openedLines[lineId];
                var callInfo = ranComCtrl.GetRanCom().GetCallInfo2(callId);
                if (!string.IsNullOrEmpty(callInfo.CalledId) && (!(settings.NeedRedirect && ranComCtrl.GetLineIdACDModeList().Any()) || !ranComCtrl.GetLineIdACDModeList().Contains(lineId)))
                {
                    ranComCtrl.AddToNewCalls(callInfo.CalledId, callInfo.CallerId, callId, lineId, 2, callInfo.DDINumber, callInfo.DDIName, callInfo.CO);
                    var newCallModel = ranComCtrl.GetNewCallDataFromLineId(callInfo.CalledId, lineId);
                    // Depending on the portal state, this either queues the call or registers it
                    // and shows the card to the line's user.
                    RegisterIncomingCallToPhone(ref newCallModel);
                    Output.WriteLine(
                        $"Event ranCom_StateRinging:\t\t\t{callInfo.CallerIdName} [{callInfo.CallerId}],\tcallId: {callId},\tlineId: {lineId} [{lineNumber}],\tcalledId: {callInfo.CalledId}");
                    
                }
            }
            catch (UserPhoneNotFoundInBitrix ex)
            {
                Output.WriteLine("Не найден пользователь с телефоном " + ex.PHONE_NUMBER + " в Битрикс 24");
            }
            catch (UserNotFoundInBitrix ex)
            {
                Output.WriteLine("Пользователь с телефоном " + ex.phoneInner + " не найден в Битрикс 24, нет возможности зарегистрировать звонок");
            }
            catch (Exception ex)
            {
                if (Utils.GotNoAnswer(ex)) Utils.IsConnected = false;
                Output.WriteLine(ex.Message+":"+ex.StackTrace);
            }
        }

        /// <summary>
        /// Entry point for PBX state changes. Every event is logged first, and events with no
        /// called number stop after the log line. Busy and hold are ignored. Any other unlisted
        /// state throws ArgumentOutOfRangeException, which the general catch below only logs.
        /// </summary>
        public void RanComCallStateChanged2(int callId, int lineId, ValriVia.CallState callState)
        {
            try
            {
                var lineNumber = ranComCtrl.openedLines[lineId];
                var callInfo = ranComCtrl.GetRanCom().GetCallInfo2(callId);
                Output.WriteLine(
                    $"Event CallStateChanged2[{callState}]:\t{callInfo.CallerIdName} [{callInfo.CallerId}],\tcallId: {callId},\tlineId: {lineId} [{lineNumber}],\tcalledId: {callInfo.CalledId}");
                if (string.IsNullOrEmpty(callInfo.CalledId)) return;
                switch (callState)
                {
                    case ValriVia.CallState.state_ringing:
                        RanComStateRinging(lineId, callId);
                        break;
                    case ValriVia.CallState.state_dialing:
                        StateDialing(callInfo, callId, lineId);
                        break;
                    case ValriVia.CallState.state_connected:
                        // Connected goes through StateDialing again, so a call whose dialing event
                        // was missed is still opened and registered; for a call that is already
                        // opened, StateDialing only refreshes its entry and returns the model.
                        var newCallModel = StateDialing(callInfo, callId, lineId);
                        ConnectedIncomingCallToPhone(callInfo, callId, newCallModel);
                        // Fallback for a call that ConnectedIncomingCallToPhone did not mark, for
                        // example when the phone is empty or the call was not opened: start and
                        // connect times are both set to now.
                        if (!ranComCtrl.CallIsConnected(callId))
                        {
                            Output.WriteLine("!CallIsConnected");
                            ranComCtrl.AddToConnectedCalls(callId, DateTime.Now, DateTime.Now);
                        }
                        break;
                    case ValriVia.CallState.state_idle:
                        // The idle state ends the leg; FinishCall decides whether to queue it,
                        // send finish and hide, or do nothing.
                        var callNewCallData = ranComCtrl.GetNewCallDataFromLineId(callInfo.CalledId, lineId);
                        FinishCall(callNewCallData);
                        break;
                    case ValriVia.CallState.state_busy:
                        break;
                    case ValriVia.CallState.state_hold:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(callState), callState, null);
                }
            }
            catch (UserPhoneNotFoundInBitrix ex)
            {
                Output.WriteLine("Не найден пользователь с телефоном " + ex.PHONE_NUMBER + " в Битрикс 24");
            }
            catch (UserNotFoundInBitrix ex)
            {
                Output.WriteLine("Пользователь с телефоном " + ex.phoneInner + " не найден в Битрикс 24, нет возможности зарегистрировать звонок");
            }
            catch (Exception ex)
            {
                if (Utils.GotNoAnswer(ex)) Utils.IsConnected = false;
                // The general handler also marks the portal as unreachable when a request got no
                // answer, then logs the time, message and stack trace.
                Output.WriteLine($"{DateTime.Now}: ${ex.Message}:" +
                                 ex.StackTrace);
            }
        }



        /// <summary>
        /// Records the leg in newCalls with type 1 and opens the call once per callId. Only on that
        /// first opening is the call registered, as incoming or outgoing according to
        /// callInfo.IsIncoming, so repeated dialing or connected events do not register it again.
        /// </summary>
        private NewCallModel StateDialing(ValriVia.CallInfo2 callInfo, int callId, int lineId)
        {

            ranComCtrl.AddToNewCalls(callInfo.CalledId, callInfo.CallerId, callId, lineId, 1, callInfo.DDINumber, callInfo.DDIName, callInfo.CO);
            var model = ranComCtrl.GetNewCallDataFromLineId(callInfo.CalledId, lineId);
            if (!ranComCtrl.CallIsOpened(callId))
            {
                AddCallToOpened(model);
                if (callInfo.IsIncoming == 1)
                {
                    RegisterIncomingCallToPhone(ref model);
                }
                else
                {
                    RegisterOutgoingCallToPhone(ref model);
                }
            }

            return model;
        }

        /// <summary>
        /// Decides whether the portal should create a lead. Type 1 (outgoing): when the called
        /// number has the inner length and LeadBetweenInnerCalls is on, or when it does not and
        /// LeadWithOutgoingCalls is on. Type 2 (incoming): when the caller and the line both have
        /// the inner length and LeadBetweenInnerCalls is on, or when an outside caller reaches an
        /// inner number and LeadWithIncomingCalls is on. Example with InnerPhoneLength 3:
        /// "79001234567" calling "101" takes the second incoming branch. Any other type gives
        /// false.
        /// </summary>
        private bool NeedCreateLead(NewCallModel model, int type)
        {
            bool result = false;
            switch (type)
            {
                case 1:
                    if (model.CalledId.Length == settings.InnerPhoneLength && settings.LeadBetweenInnerCalls)
                    {
                        result = true;
                    }
                    else if (model.CalledId.Length != settings.InnerPhoneLength && settings.LeadWithOutgoingCalls)
                    {
                        result = true;
                    }

                    break;
                case 2:
                    if (model.CallerId.Length == settings.InnerPhoneLength && model.LinePhone.ToString().Length == settings.InnerPhoneLength && settings.LeadBetweenInnerCalls)
                    {
                        result = true;
                    }
                    else if (model.CalledId.Length == settings.InnerPhoneLength && model.CallerId.Length != settings.InnerPhoneLength && settings.LeadWithIncomingCalls)
                    {
                        result = true;
                    }

                    break;
            }
            return result;
        }

        /// <summary>
        /// Registers one call with the portal and returns the parsed response. The line user's ID
        /// goes as USER_ID and is kept in the model as the Bitrix user id, which FinishCall later
        /// sends back. The remote number goes as PHONE_NUMBER, or "0" when it is empty. SHOW is
        /// "0", so the callers show the card themselves through ShowCardInBitrix.
        /// </summary>
        public TelephonyExternalCallRegisterResponseModel RegisterCallToBitrix24(ref NewCallModel model, int type)
        {
            string registerCallId = "";

            Dictionary<string, string> dataToServer = new Dictionary<string, string>();
            try
            {
                UserGetBitrix24Model user = null;
                UserGetBitrix24Model subscriber = null;

                var createLead = NeedCreateLead(model, type) ? "1" : "0";

                Output.WriteLine("Регистрируем " + (type == 1 ? "исходящий звонок c " + model.LinePhone : "входящий звонок на " + model.LinePhone) + " и " + (createLead == "1" ? "создаем лид" : "не создаем лид"));
                switch (type)
                {
                    case 1:
                        // For an outgoing call the portal user is the owner of the line the call
                        // leaves from.
                        subscriber = GetUserInformationByPhoneAsync(model.LinePhone);
                        user = GetUserInformationByPhoneAsync(ulong.Parse(model.CalledId));
                        dataToServer = new Dictionary
                            <string, string>() { { "USER_PHONE_INNER", model.LinePhone.ToString() }, { "USER_ID", subscriber.ID.ToString() }, { "PHONE_NUMBER", (string.IsNullOrEmpty(model.CalledId) ? "0" : model.CalledId) }, { "CRM_CREATE", createLead }, { "CRM_ENTITY_TYPE", "LEAD" }, { "SHOW", "0" }, { "TYPE", "1" }, { "auth", Utils.GetAccessTokenInfo(settings) } };
                        registerCallId = subscriber.ID.ToString();
                        break;
                    case 2:
                        // For an incoming call the portal user is the owner of the line that was
                        // called, and the caller is the remote number.
                        user = GetUserInformationByPhoneAsync(model.LinePhone);
                        dataToServer = new Dictionary
                            <string, string>() { { "USER_PHONE_INNER", model.LinePhone.ToString() }, { "USER_ID", user.ID.ToString() }, { "PHONE_NUMBER", (string.IsNullOrEmpty(model.CallerId) ? "0" : model.CallerId) }, { "CRM_CREATE", createLead }, { "CRM_ENTITY_TYPE", "LEAD" }, { "SHOW", "0" }, { "TYPE", "2" }, { "auth", Utils.GetAccessTokenInfo(settings) } };
                        registerCallId = user.ID.ToString();
                        break;
                }

                // A USER_ID of "0" throws UserNotFoundInBitrix with the inner number; the event
                // handlers log it, and the replay drops the row.
                if (dataToServer["USER_ID"] == "0") throw new UserNotFoundInBitrix(dataToServer["USER_PHONE_INNER"]);

                var url = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.register.json", dataToServer);
                TelephonyExternalCallRegisterResponseModel response = new TelephonyExternalCallRegisterResponseModel(Utils.GetStringFromUrl(url));
                // With DDIInLead on and a lead just created, the lead's UF_CRM_DDI field is set to
                // the dialled number and its name, for example "4951234567 (Sales)", using
                // CRM_ENTITY_ID as the lead id.
                if (type == 2 && settings.DDIInLead)
                {
                    if (!string.IsNullOrEmpty(response.CRM_CREATED_LEAD) )
                    {
                        var crm_lead_update_url = Utils.GetStringUrl(settings.GetDomainBitrix24(), "crm.lead.update", new Dictionary<string, string> { { "auth", Utils.GetAccessTokenInfo(settings) }, { "id", response.CRM_ENTITY_ID }, { "fields[UF_CRM_DDI]", model.DDI + " (" + model.DDIName + ")" } });
                        Utils.GetStringFromUrl(crm_lead_update_url);
                    }
                }
                // A second leg to the same number keeps the first registration, so later lookups
                // reuse one portal call id.
                if (!registeredCalls.ContainsKey(dataToServer["PHONE_NUMBER"])) registeredCalls.Add(dataToServer["PHONE_NUMBER"], response);
                // The response and user id are written into the model through ref, so the caller's
                // copy carries them on to FinishCall or the queue.
                model.SetBitrixCallInformation(response, registerCallId);
                return response;
            }
            catch (HttpRequestException e) when (Utils.GotNoAnswer(e))
            {
                Utils.IsConnected = false;
                Output.WriteLine("HttpException RegisterCallToBitrix24: " + e.Message);
                // The HttpRequestException is rethrown as a plain Exception, so callers only see
                // the status through Utils.IsConnected.
                throw new Exception(e.Message);

            }
        }

        /// <summary>
        /// Searches the CRM for the caller's phone and takes the first match, looking in contacts
        /// first, then leads, then companies. It then loads that entity, and if it has an assigned
        /// user, looks up that user and redirects the PBX call to the user's inner number. When no
        /// owner is set, the call is left where it is.
        /// </summary>
        public void DoRedirect(ref NewCallModel model)
        {
            var findByContactsUrl = Utils.GetStringUrl(settings.GetDomainBitrix24(), "crm.duplicate.findbycomm", new Dictionary<string, string> { { "auth", Utils.GetAccessTokenInfo(settings) }, { "type", "phone" }, { "values[]", model.CallerId } });
            var findContactsCtrl = Utils.GetStringFromUrl(findByContactsUrl);
            // A plain text check for an empty result array skips deserializing when the CRM has no
            // match.
            if (!findContactsCtrl.Contains("\"result\":[]"))
            {
                var f = Newtonsoft.Json.JsonConvert.DeserializeObject<CRMDuplicateFindBycommModel>(findContactsCtrl);
                if (f != null && f.result != null)
                {
                    string getContactUrl = "";
                    string contactId = "";
                    var tmpRes = f.result;
                    if (tmpRes.Contact != null && tmpRes.Contact.Any())
                    {
                        getContactUrl = "crm.contact.get.json";
                        contactId = tmpRes.Contact.First().ToString();
                    }
                    else if (tmpRes.Lead != null && tmpRes.Lead.Any())
                    {
                        getContactUrl = "crm.lead.get.json";
                        contactId = tmpRes.Lead.First().ToString();
                    }
                    else if (tmpRes.Company != null && tmpRes.Company.Any())
                    {
                        getContactUrl = "crm.company.get.json";
                        contactId = tmpRes.Company.First().ToString();
                    }

                    var contactInfoUrl = Utils.GetStringUrl(settings.GetDomainBitrix24(), getContactUrl, new Dictionary<string, string> { { "ID", contactId }, { "auth", Utils.GetAccessTokenInfo(settings) } });
                    var contactInfoCtrl = Utils.GetStringFromUrl(contactInfoUrl);
                    var crmContact = new Bitrix24CRMContactModel(contactInfoCtrl);
                    // An ASSIGNED_BY_ID of 0 means no owner was parsed, so no redirect is made.
                    if (crmContact.ASSIGNED_BY_ID != 0)
                    {
                        var assignedId = crmContact.ASSIGNED_BY_ID.ToString();
                        var user = GetUserInformationByIdAsync(Convert.ToUInt64(assignedId));
                        ranComCtrl.Redirect(model.CallId, user.UF_PHONE_INNER.ToString());
                        Output.WriteLine($"Incoming call from {model.CallerId} has been redirected from {model.LinePhone} to {user.UF_PHONE_INNER}");
                    }
                }
            }
        }

        /// <summary>
        /// Shows the portal call card to one user and returns the response text. Every failure is
        /// logged and returns an empty string instead of throwing, so a card that cannot be shown
        /// does not stop registration or finishing. Only a request that got no answer also marks
        /// the portal as unreachable.
        /// </summary>
        public string ShowCardInBitrix(string CALL_ID, string userToShowCard)
        {
            string show = "";
            try
            {

                string strUrl = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.show.json", "CALL_ID=" + CALL_ID + "&USER_ID=" + userToShowCard + "&auth=" + Utils.GetAccessTokenInfo(settings));
                show = Utils.GetStringFromUrl(strUrl);
            }
            catch (HttpRequestException e) when (Utils.GotNoAnswer(e))
            {
                Utils.IsConnected = false;
                Output.WriteLine("HttpException showCardInBitrix: " + e.Message);
            }
            catch (Exception e)
            {
                Output.WriteLine("Exception showCardInBitrix: " + e.Message);
            }
            return show;
        }


        /// <summary>
        /// While offline, the call is only queued. Otherwise a number that is not registered yet is
        /// registered, a number already registered reuses that registration with this line's user,
        /// and in both cases the card is shown to the line user.
        /// </summary>
        private void RegisterOutgoingCallToPhone(ref NewCallModel model)
        {
            if (!Utils.IsConnected)
            {
                SaveOutgoingCallToDb(model);
            }
            else
            {
                var subscriber = GetUserInformationByPhoneAsync(model.LinePhone);
                if (!registeredCalls.ContainsKey(model.CalledId))
                {
                    RegisterCallToBitrix24(ref model, 1);
                }
                else
                {
                    var response = registeredCalls[model.CalledId];
                    model.SetBitrixCallInformation(response, subscriber.ID.ToString());
                }

                ShowCardInBitrix(registeredCalls[model.CalledId].CALL_ID, subscriber.ID.ToString());
            }
        }


        /// <summary>
        /// Three cases when online. A caller not registered yet and not sent by the portal gets a
        /// new registration. A call the portal sent reuses the portal's CALL_ID. A caller already
        /// registered, such as a second extension ringing for the same call, reuses that
        /// registration. In each case the card is then shown to the user of the ringing line.
        /// </summary>
        private void RegisterIncomingCallToPhone(ref NewCallModel model)
        {
            if (!Utils.IsConnected)
            {
                SaveRegisterIncomingCallToDb(model);
            }
            else
            {
                var user = GetUserInformationByPhoneAsync(model.LinePhone);
                // A number already redirected from the portal reuses that call instead of
                // registering a new one. Its key is rewritten as in HandlerController and FinishCall.
                var calledId = ChangePhoneByRules(model.CalledId);
                if (!registeredCalls.ContainsKey(model.CallerId) && !incomingCallsFromBitrix.ContainsKey(calledId))
                {
                    RegisterCallToBitrix24(ref model, 2);
                    ShowCardInBitrix(registeredCalls[model.CallerId].CALL_ID, user.ID.ToString());
                }
                else if (incomingCallsFromBitrix.ContainsKey(calledId))
                {
                    TelephonyExternalCallRegisterResponseModel response = new TelephonyExternalCallRegisterResponseModel
                    {
                        CALL_ID = incomingCallsFromBitrix[calledId].CALL_ID
                    };
                    model.SetBitrixCallInformation(response, user.ID.ToString());
                    ShowCardInBitrix(response.CALL_ID, user.ID.ToString());
                }
                else
                {
                    var response = registeredCalls[model.CallerId];
                    model.SetBitrixCallInformation(response, user.ID.ToString());
                    ShowCardInBitrix(registeredCalls[model.CallerId].CALL_ID, user.ID.ToString());
                }
            }
        }


        /// <summary>
        /// Stores the model as JSON tagged Outgoing, in the form that the replay deserializes back
        /// into a NewCallModel.
        /// </summary>
        private void SaveOutgoingCallToDb(NewCallModel model)
        {

            dbController.AddCallInformationToDb(Utils.ToJson(model), CallTypes.Outgoing);
            Output.WriteLine("SaveOutgoingCallToDb: " + Utils.ToJson(model));

        }

        public void SaveRegisterIncomingCallToDb(NewCallModel model)
        {
            dbController.AddCallInformationToDb(Utils.ToJson(model), CallTypes.Incoming);
            Output.WriteLine("SaveRegisterIncomingCallToDb: " + Utils.ToJson(model));


        }

        /// <summary>
        /// The duration is read from the PBX before the model is stored, because the replayed
        /// Finish row has no live call to read it from.
        /// </summary>
        private void SaveFinishToDb(NewCallModel model)
        {
            model.duration = Convert.ToInt16(ranComCtrl.GetDurationCallFromPhone(model.CallId));
            dbController.AddCallInformationToDb(Utils.ToJson(model), CallTypes.Finish);
            Output.WriteLine("SaveFinishToDb: " + Utils.ToJson (model));
        }

        /// <summary>
        /// Calls that the replay registered, by PBX callId. It outlives a pass that stops on an
        /// error, so the rows that pass keeps are not registered again, and it is cleared after a
        /// pass that went through.
        /// </summary>
        private readonly Dictionary<int, NewCallModel> notSended = new Dictionary<int, NewCallModel>();

        /// <summary>
        /// Replays queued rows in the order they are stored. A call is registered once, from its
        /// first Incoming or Outgoing row; later start rows of the same call are skipped. A Finish
        /// row takes the call id from the replay's registration of its call, or else from the
        /// registration made before the portal went down, which the row holds; a Finish row with
        /// neither is skipped. A row whose line no portal user has is logged and dropped, as on
        /// the online path.
        /// </summary>
        public void SendNotSendedCallsToBitrix24()
        {
            // Each row has an "id", the JSON "model" and the "type" tag written by the Save
            // methods.
            var notSendedCalls = dbController.GetNotSendedCalls();
            foreach (var call in notSendedCalls)
            {
                Output.WriteLine($"sendNotSendedCallsToBitrix24: {call["model"]}");
                var nModel = Newtonsoft.Json.JsonConvert.DeserializeObject<NewCallModel>(call["model"].ToString());
                try
                {
                    switch (
                        (CallTypes)Enum.Parse(typeof(CallTypes),
                            call["type"].ToString()))
                    {
                        case CallTypes.Incoming:
                            if (notSended.ContainsKey(nModel.CallId)) break;
                            RegisterCallToBitrix24(ref nModel, 2);
                            Output.WriteLine($"type: {call["type"]}");
                            // Kept so the Finish row of the same call can take this fresh
                            // registration's call id and user id.
                            notSended.Add(nModel.CallId, nModel);
                            break;
                        case CallTypes.Outgoing:
                            if (notSended.ContainsKey(nModel.CallId)) break;
                            RegisterCallToBitrix24(ref nModel, 1);
                            Output.WriteLine($"type: {call["type"]}");
                            notSended.Add(nModel.CallId, nModel);
                            break;
                        case CallTypes.Finish:
                            if (notSended.ContainsKey(nModel.CallId))
                            {
                                // The Finish row was saved before the call was registered, so it
                                // receives the ids from the replay's registration before it is
                                // finished.
                                nModel.SetBitrixCallInformation(notSended[nModel.CallId].BitrixCallId, notSended[nModel.CallId].BitrixUserId);
                                FinishCall(nModel);
                                Output.WriteLine($"type: {call["type"]}");
                            }
                            else if (nModel.BitrixCallId != null)
                            {
                                // The row already holds the call id of a registration made before
                                // the portal went down.
                                FinishCall(nModel);
                                Output.WriteLine($"type: {call["type"]}");
                            }

                            break;
                    }
                }
                catch (UserNotFoundInBitrix ex)
                {
                    Output.WriteLine("Пользователь с телефоном " + ex.phoneInner + " не найден в Битрикс 24, нет возможности зарегистрировать звонок");
                }
            }

            // Every row read is deleted, including skipped and dropped rows. Any other exception
            // in the first loop, such as a portal that is down, stops before this, so the whole
            // batch is kept for the next attempt, which skips the calls already in notSended.
            foreach (var call in notSendedCalls)
            {
                dbController.DeleteCallFromNotSendedCalls(call["id"].ToString());
            }

            notSended.Clear();
        }


        /// <summary>
        /// Marks an opened call as connected, using the start time from its newCalls entry and now
        /// as the connect time. Calls with an empty phone, calls not opened and calls already
        /// connected are left as they are; RanComCallStateChanged2 then adds the call with now for
        /// both times if it is still not marked.
        /// </summary>
        public void ConnectedIncomingCallToPhone(ValriVia.CallInfo2 callInfo, int callId, NewCallModel newCallModel)
        {
            if (callInfo.Phone.Length ==0) return;
            if (!ranComCtrl.CallIsOpened(callId))
            {
            }
            else if (!ranComCtrl.CallIsConnected(callId)) ranComCtrl.AddToConnectedCalls(callId, newCallModel.start, DateTime.Now);
        }

        /// <summary>
        /// Calls that have no line number end here with no request sent. While the portal is down
        /// the finish is queued; otherwise calls that never got registered in the portal end here
        /// too.
        /// </summary>
        public void FinishCall(NewCallModel model)
        {
            if (model.LinePhone == 0) return; 

            if (!Utils.IsConnected)
            {
                SaveFinishToDb(model);
                // The queued call leaves newCalls as a finished one does, so it does not count as
                // a parallel leg of the next call on its number.
                ranComCtrl.DeleteNewCall(model);
            }
            else
            {
            if (model.BitrixCallId == null) return;

            // DURATION stays 0 unless the call was connected, so an unanswered call is finished
            // with zero duration.
            var callInformationModel = new CallInformationModel
            {
                USER_ID = model.BitrixUserId,
                CALL_ID = model.BitrixCallId.CALL_ID,
                USER_PHONE_INNER = model.LinePhone,
                DURATION = 0
            };
                Output.WriteLine($"FinishCall {model.LinePhone} callid: {model.CallId}" );
                // Captured before CloseOpenedCall removes the entry, so the recording thread can
                // still read this call's dates after the call is closed.
                ConnectedCallModel ConnectedCall = ranComCtrl.connectedCalls.ContainsKey(model.CallId) ? ranComCtrl.connectedCalls[model.CallId] : null;
            if (ranComCtrl.CallIsConnected(model.CallId))
            {
                // The end date is set here, and the duration is taken from the connected model's
                // GetDurationRing.
                ConnectedCall.SetEndDate(DateTime.Now);
                callInformationModel.DURATION = ConnectedCall.GetDurationRing();
            }

            // A JSON round trip turns the model into string form fields named after its
            // properties, such as USER_ID, CALL_ID, USER_PHONE_INNER and DURATION. The same
            // dictionary is used for the finish and hide requests.
            Dictionary<string, string> dataToServer =
                Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    Newtonsoft.Json.JsonConvert.SerializeObject(callInformationModel)
                );
            dataToServer.Add("auth", Utils.GetAccessTokenInfo(settings));
            // Finish is sent only when this is the last entry for the called number, so parallel
            // legs of one call end it once; a replayed call has no entry left. The hide request
            // further down runs for every leg.
            if (!ranComCtrl.newCalls.ContainsKey(model.CalledId) || ranComCtrl.newCalls[model.CalledId].Count == 1)
            {
                    Output.WriteLine($"FinishCall {model.LinePhone} callid: {model.CallId} = {Utils.ToJson(model)} \n{Utils.ToJson(dataToServer.Where(p => p.Key != "auth").ToDictionary(p => p.Key, p => p.Value))} ");
                    // Only the URL is built here; the finish request is sent further down, after
                    // the local call state has been cleared.
                    var registerResponse = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.finish.json", dataToServer);

                    //Здесь происходит сбросе звонка
                    CloseOpenedCall(model.LinePhone, model.CallId);
                
                
                // Both numbers are removed, so the next call with this caller or called number
                // registers anew.
                DeleteRegisteredCall(model);

                Utils.GetStringFromUrl(registerResponse);
                    // The recording is uploaded on its own thread, so its wait of up to ten
                    // seconds does not hold up the PBX event.
                    if (settings.IsRecordWork() && settings.IsNeedRecord())
                    {
                        var externalLine = GetExternalLineName(model);
                        // A null line name means this line has no recording setup, and a null
                        // connected model means the call was never answered, so in both cases
                        // there is nothing to attach.
                        if (externalLine != null && ConnectedCall != null)
                        {
                            Thread thread = new Thread(() => WorkWithRecordThread(model, ConnectedCall, externalLine));
                            thread.Start();
                        }
                    }


                }
                if (dataToServer.Count > 0)
                {
                    var resp = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.hide.json", dataToServer);
                    Utils.GetStringFromUrl(resp);
                }

                // Removing this leg lets the last remaining leg of the number see a count of 1 at
                // the check above and send the finish.
                ranComCtrl.DeleteNewCall(model);
                




                var calledId = ChangePhoneByRules(model.CalledId);
                //Если имеется перенаправление, то дополнительно скрываем карточку пользователя который первоначально принимал вызов
                if (incomingCallsFromBitrix.ContainsKey(calledId))
                {
                    // The finish fields are replaced with the portal's original user, inner number
                    // and call id, and auth is reused, so the card of the user who first took the
                    // call is hidden too.
                    dataToServer["USER_ID"] = incomingCallsFromBitrix[calledId].USER_ID.ToString();
                    dataToServer["USER_PHONE_INNER"] = incomingCallsFromBitrix[calledId].PHONE_NUMBER;
                    dataToServer["CALL_ID"] = incomingCallsFromBitrix[calledId].CALL_ID;
                    var resp = Utils.GetStringUrl(settings.GetDomainBitrix24(), "telephony.externalcall.hide.json", dataToServer);
                    Utils.GetStringFromUrl(resp);
                    incomingCallsFromBitrix.Remove(calledId);
                }
                // A finished call that went through proves the portal is reachable again. This
                // clears the offline state set by any request that got no answer.
                Utils.IsConnected = true;

            }
        }

        /// <summary>
        /// The caller and the called number are both removed because the key is the caller for
        /// incoming calls and the called number for outgoing ones.
        /// </summary>
        private void DeleteRegisteredCall(NewCallModel model)
        {
            if (registeredCalls.ContainsKey(model.CallerId)) registeredCalls.Remove(model.CallerId);
            if (registeredCalls.ContainsKey(model.CalledId)) registeredCalls.Remove(model.CalledId);
        }

        /// <summary>
        /// The PBX call info is read only for the log line; the opened entry is the model itself.
        /// </summary>
        private void AddCallToOpened(NewCallModel model)
        {
            ValriVia.CallInfo2 callinfo = ranComCtrl.GetRanCom().GetCallInfo2(model.CallId);
            var lineNumber = ranComCtrl.openedLines[model.LineId];
            ranComCtrl.AddToOpenedCalls(model);
            Output.WriteLine($"Open new call, caller:\t\t\t{callinfo.CallerIdName} [{callinfo.CallerId}],\tcallId: {model.CallId},\tlineId: {model.LineId} [{lineNumber}],\tcalledId: {callinfo.CalledId}");
        }

        /// <summary>
        /// The opened and connected collections are checked separately, since a call that was never
        /// answered is opened but not connected. phoneCaller is used only in the log.
        /// </summary>
        private void CloseOpenedCall(ulong phoneCaller, int callId)
        {
            if (ranComCtrl.CallIsOpened(callId))
            {
                ranComCtrl.RemoveCallFromOpened(callId);
                Output.WriteLine($"Close opened call, caller: {phoneCaller}");
                
            }
            if (ranComCtrl.CallIsConnected(callId))
            {
                ranComCtrl.RemoveCallFromConnected(callId);
                Output.WriteLine($"Close connected call, caller: {phoneCaller}");
                
            }
        }

        /// <summary>
        /// A request that got no answer is passed on as it is, so the event handlers mark the
        /// portal as unreachable; any other failure is reported as UserPhoneNotFoundInBitrix, which
        /// the event handlers log as a missing user.
        /// </summary>
        public UserGetBitrix24Model GetUserInformationByPhoneAsync(ulong phone)
		{
			try
			{
                // The user is looked up by the UF_PHONE_INNER field, which holds the inner number
                // of the line.
                Dictionary<string, string> search = new Dictionary<string, string>
                {
                    { "UF_PHONE_INNER", phone.ToString() },
                    { "auth", Utils.GetAccessTokenInfo(settings) }
                };

                return Utils.GetDataFromUrl(settings.GetDomainBitrix24(), "user.get.json", search);
			}
			catch (Exception ex) when (!Utils.GotNoAnswer(ex))
			{
				throw new UserPhoneNotFoundInBitrix($"{phone}");
			}
		}
        /// <summary>
        /// Looks up a portal user by ID. Every failure, including a request that got no answer, is
        /// replaced by a plain Exception naming the id, and the original exception is not passed
        /// on.
        /// </summary>
        public UserGetBitrix24Model GetUserInformationByIdAsync(ulong id)
        {
            try
            {
                Dictionary<string, string> search = new Dictionary<string, string>
                {
                    { "ID", id.ToString() },
                { "auth", Utils.GetAccessTokenInfo(settings) }
                };

                return Utils.GetDataFromUrl(settings.GetDomainBitrix24(), "user.get.json", search);
            }
            catch
            {
                throw new Exception($"We could not get information for user with ID {id}");
            }
        }

        private static readonly Random getrandom = new Random();
        /// <summary>
        /// Waits for the PBX recording of a finished call to appear in the external database, then
        /// reads the file from FilePatch and attaches it to the portal call as base64 content. A
        /// missing file or a denied read is logged on its own; any other failure, including the
        /// upload, is caught by the outer handler and logged.
        /// </summary>
        private void WorkWithRecordThread(NewCallModel model, ConnectedCallModel ConnectedCall, string externalLineName)
        {
            try
            {
                string fileName = "";
                int countCheck = 0;
                bool needCheck = true;
                do
                {
                    // Waits a second before each try, so a recording gets up to 10 chances over
                    // about 10 seconds to appear in the external database. The first try connects
                    // anew with the recording settings saved on the settings page.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    if (countCheck == 0)
                    {
                        dbController.CheckConnection();
                    }
                    // The search uses the call model, the connected dates and the external line
                    // name to find the file name.
                    fileName = dbController.SearchRecordNameInExternalBD(model, ConnectedCall, externalLineName);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        needCheck = false;
                    }
                    else
                    {
                        Output.WriteLine("fileName пуст");
                    }

                    countCheck++;
                } while (needCheck && countCheck < 10);
                // After ten empty tries the loop ends with an empty name, and nothing is uploaded.
                if (!string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        Output.WriteLine("fileName:" + settings.GetSQLRecordModel().FilePatch + "/" + fileName);
                        byte[] filebytes = System.IO.File.ReadAllBytes(settings.GetSQLRecordModel().FilePatch + "/" + fileName);
                        string encoded = Convert.ToBase64String(filebytes);

                        Dictionary<string, string> postData = new Dictionary<string, string>()
                        {
                            { "CALL_ID", model.BitrixCallId.CALL_ID },
                            { "FILENAME", fileName },
                            {"FILE_CONTENT", encoded }
                        };
                        // The recording is attached by CALL_ID, so it goes to the portal call the
                        // finish was sent for.
                        Utils.DoPost(settings.GetDomainBitrix24() + "/rest/telephony.externalCall.attachRecord.json", postData, Utils.GetAccessTokenInfo(settings));
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        Output.WriteLine("Файл не найден");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Output.WriteLine("Отсутствует необходимое разрешение");
                    }
                }
            }
            catch (Exception r)
            {
                Output.WriteLine("WorkWithRecordThread\n" + r.Message + "\n" + r.StackTrace);
            }
            
        }
        /// <summary>
        /// Finds the recording line name for a call. A CO of -1 means the call has no trunk number,
        /// so recordLines is looked up by the line id. Otherwise the keys starting with "CO" are
        /// compared with the trunk number after leading zeros are stripped: "CO003" becomes "3" and
        /// matches CO 3. When nothing matches, null is returned.
        /// </summary>
        private string GetExternalLineName(NewCallModel model)
        {
            if (-1 != model.CO)
            {
                foreach (var lines in ranComCtrl.recordLines)
                {
                    string key = lines.Key;
                    if (lines.Key.StartsWith("CO"))
                    {
                        key = lines.Key.Remove(0, 2);
                        // Strips leading zeros one at a time, so "007" and "7" compare equal with
                        // the number's string form.
                        for (; key.First().Equals('0'); key = key.Remove(0, 1))
                        {
                            ;
                        } //Отрезаем первый 0

                        if (key.Equals(model.CO.ToString()))
                            return lines.Value;
                    }
                }

                return null;
            }

            return ranComCtrl.recordLines.ContainsKey(model.LineId.ToString()) ? ranComCtrl.recordLines[model.LineId.ToString()] : null;
        }

    }

}
