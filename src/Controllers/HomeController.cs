/*
 * Serves the settings page of a telephony integration with a Bitrix24 portal: Index takes the
 * portal's POST with AUTH_ID, stores the token, registers the call-start event handler and, when
 * enabled, the call-card placement, then renders the page model. Each Save action reads a posted
 * form or bound model, persists it through dbController, copies the values onto the shared
 * Settings object and, for line lists, makes RanComController reopen its lines. Each Refresh
 * action re-renders one partial view from GetWebModel. Actions call GetDB before using the
 * settings and dbController fields. Save actions log failures through Output and report a false
 * result rather than throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimero.Models;
using Brimero.Models.Backend;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Mvc;
using Brimero.Src;
using Brimero.Src.ExternalDB;
using Brimero.LinesControl;
using System.Collections.Specialized;

namespace Brimero.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Both fields stay null until GetDB runs, so every path that reads them must call GetDB
        /// first.
        /// </summary>
        DBController dbController;
        Settings settings;
        /// <summary>
        /// A request counts as admin only when the form carries AUTH_ID and Utils.IsPortalAdmin
        /// accepts it; any other request gets a model with IsAdmin false, and an exception gets a
        /// bare WebModel.
        /// </summary>
        public ActionResult Index()
        {
            WebModel webModel;
            try
            {
                GetDB();
                NameValueCollection form = Request.Form;
                // A plain GET has no form keys, so it falls to the non-admin branch.
                if (form.AllKeys.Any() && form.AllKeys.Contains("AUTH_ID"))
                {
                    if (Utils.IsPortalAdmin(settings, form["AUTH_ID"]))
                    {
                        // Stores the token and its computed expiries in both the database and
                        // Settings, so later requests without AUTH_ID, such as SaveLeadParams, can
                        // call the portal with the stored token.
                        UpdateAccessTokenInfo(form);
                        EventBind(form["AUTH_ID"]);
                        // The placement is re-bound here only if the call-card option is already
                        // on in Settings; turning the option on or off is handled by
                        // SaveLeadParams.
                        if (settings.DDIInCallCard)
                        {
                            PlacementBind(form["AUTH_ID"]);
                        }
                        webModel = GetWebModel();
                        webModel.IsAdmin = true;
                    }
                    else
                    {
                        webModel = new WebModel { IsAdmin = false };
                    }
                }
                else
                {
                    webModel = new WebModel { IsAdmin = false };
                }
            }
            catch (Exception e)
            {
                // The page still renders after a failure, using a WebModel with no settings loaded
                // into it.
                Output.WriteLine("WEB " + "\n" + e.Message + "\n" + e.StackTrace);
                webModel = new WebModel();
            }
            return View(webModel);
        }

        /// <summary>
        /// Returns the text "True" or "False" from bool.ToString. The database is written first and
        /// Settings field by field after it, so an exception from a later portal call leaves the
        /// database holding the new values, Settings only partly updated, and the response "False".
        /// </summary>
        [HttpPost]
        public ActionResult SaveLeadParams(WebModel webModel)
        {
            bool result = true;
            try
            {
                GetDB();
                //Сохранение базу и объект
                dbController.SaveAppParams(webModel);
                settings.LeadBetweenInnerCalls = webModel.LeadBetweenInnerCalls;
                settings.LeadWithOutgoingCalls = webModel.LeadWithOutgoingCalls;
                settings.LeadWithIncomingCalls = webModel.LeadWithIncomingCalls;
                settings.DDIInLead = webModel.DDIInLead;

                // Looks through crm.lead.userfield.list for a field whose XML_ID is "DDI" and adds
                // one only when none is found, so saving repeatedly does not create duplicate
                // fields.
                if (webModel.DDIInLead)
                {
                    // The auth value comes from the token that Index stored in Settings.
                    string url = Utils.GetStringUrl(
                        settings.GetDomainBitrix24(),
                        "crm.lead.userfield.list",
                        "auth=" + Utils.GetAccessTokenInfo(settings));
                    var crmLeadUserfieldList = JsonConvert
                        .DeserializeObject<CRMLeadUserfieldListModel>(Utils.GetStringFromUrl(url));
                    bool wasDDIField = false;
                    // A null or empty response is treated as "no DDI field", which leads to an add
                    // request.
                    if (crmLeadUserfieldList != null && crmLeadUserfieldList.result != null && crmLeadUserfieldList.result.Any())
                    {
                        crmLeadUserfieldList.result.ForEach((l) =>
                        {
                            if (!string.IsNullOrEmpty(l.XML_ID) && l.XML_ID.Equals("DDI"))
                            {
                                wasDDIField = true;
                            }
                        });
                    }

                    if (!wasDDIField)
                    {
                        string urlAdd = Utils.GetStringUrl(
                            settings.GetDomainBitrix24(),
                            "crm.lead.userfield.add",
                            new Dictionary<string, string>
                            {
                            { "auth", Utils.GetAccessTokenInfo(settings) },
                            { "FIELD_NAME", "DDI" },
                            { "EDIT_FORM_LABEL", "DDI" },
                            { "LIST_COLUMN_LABEL", "DDI" },
                            { "USER_TYPE_ID", "string" },
                            { "XML_ID", "DDI" },
                            { "SHOW_IN_LIST", "Y" }
                            });
                        Utils.GetStringFromUrl(urlAdd);
                    }
                }
                if (!settings.DDIInCallCard && webModel.DDIInCallCard)
                {
                    // Reads the token from the "accessTokenInfo" key, which is the key
                    // UpdateAccessTokenInfo writes.
                    PlacementBind(settings.GetAccessTokenInfo()["accessTokenInfo"]);
                }
                else if (settings.DDIInCallCard && !webModel.DDIInCallCard)
                {
                    PlacementUnbind(settings.GetAccessTokenInfo()["accessTokenInfo"]);
                }

                settings.DDIInCallCard = webModel.DDIInCallCard;
                // Closing the call card is allowed only while the call card is shown; for example,
                // NeedCloseCallCard true with DDIInCallCard false stores false.
                settings.NeedCloseCallCard = webModel.NeedCloseCallCard && webModel.DDIInCallCard;
            }
            catch (Exception e)
            {
                Output.WriteLine(e.Message + "\n" + e.StackTrace);
                result = false;
            }
            return Content((result).ToString());
        }

        /// <summary>
        /// The Refresh actions have no try block, so a failure in GetDB or GetWebModel reaches
        /// MVC's own error handling instead of producing a result.
        /// </summary>
        [HttpPost]
        public ActionResult RefreshNumberParams()
        {
            GetDB();
            return PartialView("PhoneReplacingRulesPartialViewMain", GetWebModel());
        }

        /// <summary>
        /// Always answers with an Answer object; Result turns false when parsing or saving throws.
        /// </summary>
        [HttpPost]
        public JsonResult SaveNumberParams(FormCollection fc)
        {
            Answer answer = new Answer { Result = true };
            try
            {
                GetDB();
                // The string Any() test means "non-empty", so a missing or empty field gives the
                // default: "ExternalLineDigit=" yields 9, and a missing InnerPhoneLength yields 3.
                // Non-numeric text makes Convert.ToInt32 throw, and the answer reports false.
                int ExternalLineDigit = fc.AllKeys.Contains("ExternalLineDigit") && fc["ExternalLineDigit"].Any() ? Convert.ToInt32(fc["ExternalLineDigit"]) : 9;
                int InnerPhoneLength = fc.AllKeys.Contains("InnerPhoneLength") && fc["InnerPhoneLength"].Any() ? Convert.ToInt32(fc["InnerPhoneLength"]) : 3;
                //чтение правил
                List<PhoneReplacingRules> PhoneReplacingRulesList = new List<PhoneReplacingRules>();
                // Follows MVC's indexed-collection form convention: each value posted under
                // "PhoneReplacingRules.index" names one row, whose fields are posted as
                // "PhoneReplacingRules[ind].Start" and so on. A row without a Start key is
                // skipped.
                if (fc.AllKeys.Contains("PhoneReplacingRules.index") && fc["PhoneReplacingRules.index"].Any())
                {
                    foreach (string ind in fc.GetValues("PhoneReplacingRules.index"))
                    {
                        if (fc.AllKeys.Contains("PhoneReplacingRules[" + ind + "].Start"))
                        {
                            string[] startArr = fc.GetValues("PhoneReplacingRules[" + ind + "].Start");
                            string[] minArr = fc.GetValues("PhoneReplacingRules[" + ind + "].Min");
                            string[] replaceArr = fc.GetValues("PhoneReplacingRules[" + ind + "].Replace");
                            string[] externalLineFlag = fc.GetValues("PhoneReplacingRules[" + ind + "].ExternalLine");
                            // When a key is posted more than once, GetValues returns every value,
                            // and the values are paired by position. If Min, Replace or
                            // ExternalLine hold fewer values than Start, the indexing throws and
                            // the whole request reports false.
                            for (int j = 0, n = startArr.Length; j < n; j++)
                            {
                                PhoneReplacingRulesList.Add(new PhoneReplacingRules(startArr[j], minArr[j], replaceArr[j], Convert.ToBoolean(externalLineFlag[j])));
                            }
                        }
                    }
                }

                WebModel webModel = new WebModel
                {
                    ExternalLineDigit = ExternalLineDigit,
                    InnerPhoneLength = InnerPhoneLength,
                    PhoneReplacingRulesList = PhoneReplacingRulesList
                };

                // "insertBtn" returns re-rendered HTML with one blank rule appended and saves
                // nothing. "saveBtn" persists the values and updates Settings. Any other or
                // missing ButtonType does neither and still answers Result true with Action null.
                if (fc.AllKeys.Contains("ButtonType"))
                {
                    switch (fc["ButtonType"])
                    {
                        case "insertBtn":
                            answer.Action = "insertBtn";
                            // webModel holds a reference to this same list, so the blank rule
                            // added after the model was built still appears in the rendered HTML.
                            PhoneReplacingRulesList.Add(new PhoneReplacingRules());
                            answer.HTML = RenderRazorViewToString("PhoneReplacingRulesPartialViewMain", webModel);
                            break;
                        case "saveBtn":
                            answer.Action = "saveBtn";
                            dbController.SaveNumberParams(webModel);
                            settings.ExternalLineDigit = ExternalLineDigit;
                            settings.InnerPhoneLength = InnerPhoneLength;
                            settings.PhoneReplacingRules = PhoneReplacingRulesList;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Output.WriteLine(e.Message + "\n" + e.StackTrace);
                answer.Result = false;
            }
            return Json(answer);
        }

        /// <summary>
        /// Renders a partial view into a string so the HTML can travel inside a JSON answer. It
        /// replaces ViewData.Model on this controller. If the view is not found, viewResult.View is
        /// null and Render throws.
        /// </summary>
        public string RenderRazorViewToString(string viewName, object model)
        {
            ViewData.Model = model;
            using (var sw = new StringWriter())
            {
                var viewResult = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
                var viewContext = new ViewContext(ControllerContext, viewResult.View,
                                            ViewData, TempData, sw);
                viewResult.View.Render(viewContext, sw);
                // Hands the view back to its engine once rendering is done, as the MVC view-engine
                // contract expects.
                viewResult.ViewEngine.ReleaseView(ControllerContext, viewResult.View);

                return sw.GetStringBuilder().ToString();
            }
        }

        [HttpPost]
        public ActionResult RefreshLines()
        {
            GetDB();
            return PartialView("WebLinePartialViewMain", GetWebModel());
        }

        /// <summary>
        /// Rebuilds the whole controlled-line list from the form. When no rows are posted, an empty
        /// list is saved, which clears the stored lines.
        /// </summary>
        [HttpPost]
        public ActionResult SaveLines(FormCollection fc)
        {
            bool result = true;
            try
            {
                GetDB();
                List<WebLineModel> list = new List<WebLineModel>();
                if (fc.AllKeys.Contains("WebLineModel.index") && fc["WebLineModel.index"].Any())
                {
                    foreach(string ind in fc.GetValues("WebLineModel.index"))
                    {
                        if (fc.AllKeys.Contains("WebLineModel[" + ind + "].Number") && fc["WebLineModel[" + ind + "].Number"].Any())
                        {
                            // Only rows with a non-empty Number are kept. A missing Name key makes
                            // the indexer return null, Trim throws, and the response is "False".
                            list.Add(new WebLineModel(fc["WebLineModel[" + ind + "].Name"].Trim(), fc["WebLineModel[" + ind + "].Number"].Trim()));
                        }
                    }
                }
                // Saves to the database, then updates Settings, then hands the list to
                // RanComController before ReOpenLines, so the lines are reopened with the new
                // list.
                dbController.SaveLineParams(list);

                settings.ControlLines = list;
                RanComController o = RanComController.GetInstance(settings);
                o.SetControlLines(list);
                o.ReOpenLines();
            }
            catch (Exception e)
            {
                Output.WriteLine(e.Message + "\n" + e.StackTrace);
                result = false;
            }
            return Content((result).ToString());
        }

        [HttpPost]
        public ActionResult RefreshRedirectLines()
        {
            GetDB();
            return PartialView("WebRedirectLinePartialViewMain", GetWebModel());
        }

        /// <summary>
        /// Saves the global NeedRedirect flag first and the per-line list after it, so an exception
        /// while the list is being built leaves the flag already saved.
        /// </summary>
        [HttpPost]
        public ActionResult SaveRedirectLines(FormCollection fc)
        {
            bool result = true;
            try
            {
                GetDB();
                // Only the first posted value is read. A missing key makes GetValues return null,
                // the indexing throws, and the response is "False".
                settings.NeedRedirect = Convert.ToBoolean(fc.GetValues("NeedRedirect")[0]);
                dbController.SaveNeedRedirect(settings.NeedRedirect);
                List<WebRedirectLineModel> list = new List<WebRedirectLineModel>();
                if (fc.AllKeys.Contains("WebRedirectLineModel.index") && fc["WebRedirectLineModel.index"].Any())
                {
                    foreach (string ind in fc.GetValues("WebRedirectLineModel.index"))
                    {
                        // The indexer joins repeated values with commas and Contains tests that
                        // joined text, so a posted "true,false" counts as checked while a lone
                        // "false" does not.
                        if (fc.AllKeys.Contains("WebRedirectLineModel[" + ind + "].NeedRedirect") && fc["WebRedirectLineModel[" + ind + "].NeedRedirect"].Contains("true"))
                        {
                            list.Add(new WebRedirectLineModel(fc["WebRedirectLineModel[" + ind + "].Name"].Trim()));
                        }
                    }
                }
                // As in SaveLines, the database, Settings and RanComController all receive the
                // same list before the lines are reopened.
                dbController.SaveRedirectLineParams(list);

                settings.ControlRedirectLines = list;
                RanComController o = RanComController.GetInstance(settings);
                o.SetControlRedirectLines(list);
                o.ReOpenLines();
            }
            catch (Exception e)
            {
                Output.WriteLine(e.Message + "\n" + e.StackTrace);
                result = false;
            }
            return Content((result).ToString());
        }

        [HttpPost]
        public ActionResult RefreshRecord()
        {
            GetDB();
            return PartialView("RecordPartialView", GetWebModel());
        }

        /// <summary>
        /// Returns an empty JSON string on success and an Answer with Result false on failure, so
        /// the caller tells the outcomes apart by the shape of the reply. The same flag is passed
        /// to both SetNeedRecord and SetRecordWork.
        /// </summary>
        [HttpPost]
        public JsonResult SaveNeedRecord(WebModel webModel)
        {
            try
            {
                GetDB();
                dbController.SaveNeedRecord(webModel.NeedRecord);
                settings.SetNeedRecord(webModel.NeedRecord);
                settings.SetRecordWork(webModel.NeedRecord);
            }
            catch (Exception e)
            {
                Output.WriteLine("SaveNeedRecord" + "\n" + e.Message + "\n" + e.StackTrace);
                return Json(new Answer { Result = false });
            }
            return Json("");
        }

        /// <summary>
        /// "SaveConnect" persists the connection settings and applies them to Settings.
        /// "CheckConnect" only tests the posted settings and never calls GetDB. Any other
        /// ButtonType answers Result true with Action null.
        /// </summary>
        [HttpPost]
        public JsonResult SaveRecord(WebModel webModel, string ButtonType)
        {
            Answer answer = new Answer { Result = true };
            try
            {
                //другое подключение
                if (ButtonType == "SaveConnect")
                {
                    answer.Action = "SaveConnect";
                    GetDB();
                    //сохранить параметры подключения к базе
                    dbController.SaveRecordSettings(webModel.SQLRecordModel);
                    //обновить настройки
                    settings.UpdateRecordModel(webModel.SQLRecordModel);
                }
                else if (ButtonType == "CheckConnect")
                {
                    answer.Action = "CheckConnect";
                    //Проверить подключение
                    CheckConnection(webModel.SQLRecordModel);
                }
            }
            catch (Exception e)
            {
                Output.WriteLine("SaveRecord" + "\n" + e.Message + "\n" + e.StackTrace);
                answer.Result = false;
            }
            return Json(answer);
        }

        /// <summary>
        /// The model is complete only when the file path, data source, database, user name and
        /// password are non-empty and SQLType is non-zero; otherwise the method throws, which the
        /// calling action reports as a false result.
        /// </summary>
        private void CheckSQLRecordModel(SQLRecordModel SQLRecordModel)
        {
            if (SQLRecordModel == null)
                throw new Exception("webModel.SQLRecordModel null");
            // SQLType 0 counts as "not chosen".
            if (
                string.IsNullOrEmpty(SQLRecordModel.FilePatch) ||
                SQLRecordModel.SQLType == 0 ||
                string.IsNullOrEmpty(SQLRecordModel.SQLDataSource) ||
                string.IsNullOrEmpty(SQLRecordModel.SQLDataBase) ||
                string.IsNullOrEmpty(SQLRecordModel.SQLUserName) ||
                string.IsNullOrEmpty(SQLRecordModel.SQLPassword)
                )
                throw new Exception("один из элементов null в " + Utils.ToJson(SQLRecordModel));
        }

        /// <summary>
        /// Проверка подключения к внешней базе
        /// </summary>
        /// <param name="SQLRecordModel"></param>
        private void CheckConnection(SQLRecordModel SQLRecordModel)
        {
            // An SQLType that passes validation but matches none of the three cases falls to
            // default and returns without connecting, so SaveRecord still answers Result true.
            CheckSQLRecordModel(SQLRecordModel);
            IExternalBD exBD;
            switch (SQLRecordModel.SQLType)
            {
                case (int)ExternalDBType.MSSQL:
                    exBD = new MSSQL(SQLRecordModel);
                    exBD.CheckConnection();
                    exBD.Close();
                    break;
                case (int)ExternalDBType.MySQL:
                    exBD = new Src.ExternalDB.MySQL(SQLRecordModel);
                    exBD.CheckConnection();
                    exBD.Close();
                    break;
                case (int)ExternalDBType.PostgreSQL:
                    exBD = new Src.ExternalDB.PostgreSQL(SQLRecordModel);
                    exBD.CheckConnection();
                    exBD.Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the query against the database type given in the model and returns whatever
        /// CheckSQLQuery yields as a file name. An empty query or an unmatched SQLType returns "".
        /// Used by the "CheckQuery" button in SaveSQLQuery.
        /// </summary>
        private string CheckConnection(SQLRecordModel SQLRecordModel, string query)
        {
            string fileName = "";
            CheckSQLRecordModel(SQLRecordModel);
            IExternalBD exBD;
            switch (SQLRecordModel.SQLType)
            {
                case (int)ExternalDBType.MSSQL:
                    exBD = new MSSQL(SQLRecordModel);
                    if (!string.IsNullOrEmpty(query))
                    {
                        fileName = exBD.CheckSQLQuery(query);
                    }
                    exBD.Close();
                    break;
                case (int)ExternalDBType.MySQL:
                    exBD = new Src.ExternalDB.MySQL(SQLRecordModel);
                    if (!string.IsNullOrEmpty(query))
                    {
                        fileName = exBD.CheckSQLQuery(query);
                    }
                    exBD.Close();
                    break;
                case (int)ExternalDBType.PostgreSQL:
                    exBD = new Src.ExternalDB.PostgreSQL(SQLRecordModel);
                    if (!string.IsNullOrEmpty(query))
                    {
                        fileName = exBD.CheckSQLQuery(query);
                    }
                    exBD.Close();
                    break;
                default:
                    break;
            }
            return fileName;
        }

        [HttpPost]
        public ActionResult RefreshRecordLines()
        {
            GetDB();
            return PartialView("RecordLinePartialViewMain", GetWebModel());
        }

        /// <summary>
        /// Builds a map from each DaldarenLineName to its ExternalBDLineName and skips rows with an
        /// empty external name.
        /// </summary>
        [HttpPost]
        public ActionResult SaveRecordLines(FormCollection fc)
        {
            bool result = true;
            try
            {
                GetDB();
                Dictionary<string, string> dict = new Dictionary<string, string>();
                if (fc.AllKeys.Contains("RecordLineModel.index") && fc["RecordLineModel.index"].Any())
                {
                    foreach (string ind in fc.GetValues("RecordLineModel.index"))
                    {
                        if (fc.AllKeys.Contains("RecordLineModel[" + ind + "].ExternalBDLineName") && fc["RecordLineModel[" + ind + "].ExternalBDLineName"].Any())
                        {
                            // Dictionary.Add throws on a repeated DaldarenLineName. The database
                            // save comes afterwards, so a duplicate makes the whole request return
                            // "False" with nothing saved.
                            dict.Add(fc["RecordLineModel[" + ind + "].DaldarenLineName"].Trim(), fc["RecordLineModel[" + ind + "].ExternalBDLineName"].Trim());
                        }
                    }
                }
                dbController.SaveRecordLineParams(dict);

                // Unlike SaveLines and SaveRedirectLines, no setter is called on RanComController
                // here: only Settings receives the map before the lines are reopened.
                settings.RecordLines = dict;
                RanComController o = RanComController.GetInstance(settings);
                o.ReOpenLines();
            }
            catch (Exception e)
            {
                Output.WriteLine(e.Message + "\n" + e.StackTrace);
                result = false;
            }
            return Content((result).ToString());
        }

        [HttpPost]
        public ActionResult RefreshSQLQuery()
        {
            GetDB();
            return PartialView("SQLQueryPartialView", GetWebModel());
        }

        /// <summary>
        /// GetDB sits outside the try block, so a failure there propagates instead of producing an
        /// Answer.
        /// </summary>
        [HttpPost]
        public JsonResult SaveSQLQuery(FormCollection fc, string ButtonType)
        {
            // Each example field is the trimmed form value, or "" when the key is missing.
            GetDB();
            Answer answer = new Answer { Result = true };
            try
            {
                //настройки запроса на примере
                SQLQueryModel example = new SQLQueryModel
                {
                    CallId = fc.AllKeys.Contains("CallId") ? fc["CallId"].Trim() : "",
                    CalledId = fc.AllKeys.Contains("CalledId") ? fc["CalledId"].Trim() : "",
                    CallerId = fc.AllKeys.Contains("CallerId") ? fc["CallerId"].Trim() : "",
                    ExternalLineName = fc.AllKeys.Contains("ExternalLineName") ? fc["ExternalLineName"].Trim() : "",
                    StartRingDateTime = fc.AllKeys.Contains("StartRingDateTime") ? fc["StartRingDateTime"].Trim() : "",
                    StartTalkDateTime = fc.AllKeys.Contains("StartTalkDateTime") ? fc["StartTalkDateTime"].Trim() : "",
                    EndDateTime = fc.AllKeys.Contains("EndDateTime") ? fc["EndDateTime"].Trim() : "",
                    DurationRing = fc.AllKeys.Contains("DurationRing") ? fc["DurationRing"].Trim() : "",
                    DurationTalk = fc.AllKeys.Contains("DurationTalk") ? fc["DurationTalk"].Trim() : ""
                };
                // Only a portal administrator runs or saves a query; the settings page sends its
                // AUTH_ID, and the portal is asked, as when the page opens.
                if (!Utils.IsPortalAdmin(settings, fc["AUTH_ID"]))
                    throw new Exception("SaveSQLQuery: AUTH_ID is not a portal administrator's");
                // A missing or empty query is an error and is reported as Result false.
                if (!fc.AllKeys.Contains("SQLRecordModel.SQLQuery") || !fc["SQLRecordModel.SQLQuery"].Any())
                    throw new Exception("SQLRecordModel.SQLQuery null");
                string query = fc["SQLRecordModel.SQLQuery"];
                Output.WriteLine(query);
                answer.Query = query
                            .Replace("{{CallId}}", example.CallId)
                            .Replace("{{CalledId}}", example.CalledId)
                            .Replace("{{CallerId}}", example.CallerId)
                            .Replace("{{ExternalLineName}}", example.ExternalLineName)
                            .Replace("{{StartRingDateTime}}", example.StartRingDateTime)
                            .Replace("{{StartTalkDateTime}}", example.StartTalkDateTime)
                            .Replace("{{EndDateTime}}", example.EndDateTime)
                            .Replace("{{DurationRing}}", example.DurationRing)
                            .Replace("{{DurationTalk}}", example.DurationTalk);
                answer.Action = ButtonType;
                if (ButtonType == "CheckQuery")
                {
                    answer.Action = "CheckQuery";
                    // The check uses the connection already stored in Settings, not connection
                    // fields from this form.
                    answer.FileName = CheckConnection(settings.GetSQLRecordModel(), answer.Query);
                }
                if (ButtonType == "SaveQuery")
                {
                    answer.Action = "SaveQuery";
                    // The raw query, with its placeholders, is what gets stored and passed on
                    // through settings.UpdateRecordModel.
                    dbController.SaveRecordSQLQuery(query);
                    settings.UpdateRecordModel(query);
                }
            }
            catch (Exception e)
            {
                Output.WriteLine("SaveSQLQuery" + "\n" + e.Message + "\n" + e.StackTrace);
                answer.Result = false;
            }
            return Json(answer);
        }

        /// <summary>
        /// The JSON reply of the AJAX actions: Result reports success, Action echoes the button
        /// that was handled, and FileName, Query and HTML carry results of specific buttons.
        /// </summary>
        public class Answer
        {
            public bool Result { get; set; }
            public string Action { get; set; }
            public string FileName { get; set; }
            public string Query { get; set; }
            public string HTML { get; set; }
        }

        /// <summary>
        /// Makes sure ONEXTERNALCALLSTART is bound to this app's "/handler" URL exactly once. It
        /// reads event.get, keeps the binding that already uses that URL, unbinds every other
        /// handler for the same event, and binds the URL only when no matching binding was found,
        /// so opening the page again changes nothing.
        /// </summary>
        private void EventBind(string auth)
        {
            string eventName = "ONEXTERNALCALLSTART";
            string eventHandlerURL = settings.GetAppURL() + "/handler";
            string urlLocal = settings.GetDomainBitrix24() + "/rest/event.get?auth=" + auth;
            string response = Utils.GetStringFromUrl(urlLocal);
            EventGetModel eventGetModel = JsonConvert.DeserializeObject<EventGetModel>(response);
            bool eventExists = false;
            if (eventGetModel != null && eventGetModel.result != null && eventGetModel.result.Any())
            {
                foreach (EventGetModel.@Result eventModel in eventGetModel.result)
                {
                    // Bindings for other events are left untouched.
                    if (eventModel.@event.Equals(eventName))
                    {
                        if (eventModel.handler.Equals(eventHandlerURL))
                        {
                            eventExists = true;
                        }
                        else
                        {
                            string urlEventUnbind = Utils.GetStringUrl(
                                settings.GetDomainBitrix24(),
                                "event.unbind.json",
                                new Dictionary<string, string>
                                {
                                    { "auth", auth },
                                    { "event", eventName },
                                    { "handler", eventModel.handler }
                                });
                            Utils.GetStringFromUrl(urlEventUnbind);
                        }
                    }
                }
            }
            if (!eventExists)
            {
                string urlEventBind = Utils.GetStringUrl(
                    settings.GetDomainBitrix24(),
                    "event.bind.json",
                    new Dictionary<string, string>
                    {
                        { "auth", auth },
                        { "event", eventName },
                        { "handler", eventHandlerURL }
                    });
                Utils.GetStringFromUrl(urlEventBind);
            }
        }

        /// <summary>
        /// Uses the same pattern for the CALL_CARD placement with the "/CallCard" URL: other
        /// CALL_CARD handlers are unbound, and a binding is added only when none points to this
        /// URL.
        /// </summary>
        private void PlacementBind(string auth)
        {
            string placement = "CALL_CARD";
            string eventHandlerURL = settings.GetAppURL() + "/CallCard";
            string urlLocal = settings.GetDomainBitrix24() + "/rest/placement.get?auth=" + auth;
            string response = Utils.GetStringFromUrl(urlLocal);
            PlacementGetModel placementGetModel = JsonConvert.DeserializeObject<PlacementGetModel>(response);
            bool placementExists = false;
            if (placementGetModel != null && placementGetModel.result != null && placementGetModel.result.Any())
            {
                foreach (PlacementGetModel.@Result placementResult in placementGetModel.result)
                {
                    if (placementResult.placement.Equals(placement))
                    {
                        if (placementResult.handler.Equals(eventHandlerURL))
                        {
                            placementExists = true;
                        }
                        else
                        {
                            // The unbind request names only the placement, not the handler being
                            // replaced.
                            string urlPlacementUnbind = Utils.GetStringUrl(
                                settings.GetDomainBitrix24(),
                                "placement.unbind.json",
                                new Dictionary<string, string>
                                {
                                    { "auth", auth },
                                    { "PLACEMENT", placement }
                                });
                            Utils.GetStringFromUrl(urlPlacementUnbind);
                        }
                    }
                }
            }
            if (!placementExists)
            {
                string urlEventBind = Utils.GetStringUrl(
                    settings.GetDomainBitrix24(),
                    "placement.bind.json",
                    new Dictionary<string, string>
                    {
                        { "auth", auth },
                        { "PLACEMENT", placement },
                        { "HANDLER", eventHandlerURL },
                        { "DESCRIPTION", "" }
                    });
                Utils.GetStringFromUrl(urlEventBind);
            }
        }

        /// <summary>
        /// Unbinds CALL_CARD once if any CALL_CARD placement exists, whatever its handler is, and
        /// makes no call when none exists.
        /// </summary>
        private void PlacementUnbind(string auth)
        {
            string placement = "CALL_CARD";
            string eventHandlerURL = settings.GetAppURL() + "/CallCard";
            string urlLocal = settings.GetDomainBitrix24() + "/rest/placement.get?auth=" + auth;
            string response = Utils.GetStringFromUrl(urlLocal);
            PlacementGetModel placementGetModel = JsonConvert.DeserializeObject<PlacementGetModel>(response);
            bool placementExists = false;
            if (placementGetModel != null && placementGetModel.result != null && placementGetModel.result.Any())
            {
                foreach (PlacementGetModel.@Result placementResult in placementGetModel.result)
                {
                    if (placementResult.placement.Equals(placement))
                    {
                        placementExists = true;
                    }
                }
            }
            // A single unbind request is sent, even when several CALL_CARD entries were found.
            if (placementExists)
            {
                string urlPlacementUnbind = Utils.GetStringUrl(
                    settings.GetDomainBitrix24(),
                    "placement.unbind.json",
                    new Dictionary<string, string>
                    {
                        { "auth", auth },
                        { "PLACEMENT", placement }
                    });
                Utils.GetStringFromUrl(urlPlacementUnbind);
            }
        }

        /// <summary>
        /// Stores the token with expiry times in Unix seconds, each set 10 minutes earlier than the
        /// real expiry. For example, at time 1,000,000 with AUTH_EXPIRES 3600, the access expiry is
        /// 1,000,000 + 3600 − 600 = 1,003,000. The refresh expiry is always 28 days (2,419,200 s)
        /// minus 600 s after now. A missing AUTH_EXPIRES converts to 0, which gives an expiry
        /// already 10 minutes in the past.
        /// </summary>
        private void UpdateAccessTokenInfo(NameValueCollection form)
        {
            long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Mixing long and double arithmetic makes each expiry a double before it is turned
            // into a string. The database and Settings receive the same dictionary.
            Dictionary<string, string> accessTokenInfo = new Dictionary<string, string>
            {
                { "accessTokenInfo", form["AUTH_ID"] },
                { "accessTokenExpireDate", (currentTimestamp + Convert.ToInt32(form["AUTH_EXPIRES"]) - TimeSpan.FromMinutes(10).TotalSeconds).ToString() },
                { "refreshTokenInfo", form["REFRESH_ID"] },
                { "refreshTokenExpireDate", (currentTimestamp + TimeSpan.FromDays(28).TotalSeconds - TimeSpan.FromMinutes(10).TotalSeconds).ToString() }
            };
            dbController.SaveAccessTokenInfo(accessTokenInfo);
            settings.SetAccessTokenInfo(accessTokenInfo);
        }

        /// <summary>
        /// Формированние модели с данными для контроллера
        /// </summary>
        /// <returns></returns>
        private WebModel GetWebModel()
        {
            // The line list comes from the RanComController instance, so the page shows the lines
            // that controller currently holds, next to the values from Settings.
            RanComController ranComController = RanComController.GetInstance(settings);
            List<DaldarenServerLineModel> list = ranComController.listDaldarenLines;
            WebModel webModel = new WebModel(settings, list);
            //костыль
            if (webModel.SQLRecordModel == null)
            {
                webModel.SQLRecordModel = new SQLRecordModel();
            }
            // Fills in a default query when none is saved. Its {{...}} placeholders are the ones
            // SaveSQLQuery replaces. It selects records on the named channel whose start is within
            // 5 s of the ring or talk start and whose Leng is within 5 s of the call's duration.
            // DateDiff(s, …) is SQL Server syntax.
            if (string.IsNullOrEmpty(webModel.SQLRecordModel.SQLQuery))
            {
                webModel.SQLRecordModel.SQLQuery = "SELECT FileName FROM Records WHERE IDC in (SELECT IDC FROM Channels Where Name='{{ExternalLineName}}')\n" +
                    "AND(\n" +
                    "(ABS(DateDiff(s, StartDateTime, '{{StartRingDateTime}}')) <= 5 AND ABS(DateDiff(s, StartDateTime, '{{EndDateTime}}') - Leng) <= 5)\n" +
                    "OR(ABS(DateDiff(s, StartDateTime, '{{StartTalkDateTime}}')) <= 5 AND ABS(DateDiff(s, StartDateTime, '{{EndDateTime}}') - Leng) <= 5)\n" +
                    "OR(ABS(DateDiff(s, StartDateTime, '{{StartRingDateTime}}')) <= 5 AND ABS('{{DurationRing}}' - Leng) <= 5)\n" +
                    "OR(ABS(DateDiff(s, StartDateTime, '{{StartTalkDateTime}}')) <= 5 AND ABS('{{DurationTalk}}' - Leng) <= 5)\n" +
                    ")";
            }
            return webModel;
        }

        /// <summary>
        /// Получение настроек и подключнения к базе данных.
        /// Обработка исключений ложится на внешние костыли
        /// </summary>
        private void GetDB()
        {
            settings = Settings.GetInstance();
            dbController = DBController.GetInstance(settings);
        }
    }
}
