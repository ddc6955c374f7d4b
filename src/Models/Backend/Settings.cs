/*
 * Keeps the application's settings in one lazily created shared instance. GetInstance builds it
 * once under a lock and runs Init, which reads server, credential, app and timeACD values from
 * App_Data\settings.ini under the application base directory. SetFromDbData then overlays
 * call-handling flags, phone rules and line lists from stored settings. SetRecordModel,
 * UpdateRecordModel and SetRecordLines manage the call-record storage settings. Values are public
 * fields or setters with no locking, so all callers share and can change the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Web;
using Newtonsoft.Json;

namespace Brimero.Models.Backend
{
    class Settings
    {
        /// <summary>
        /// These defaults hold only until SetFromDbData runs. It sets every flag from its
        /// dictionary and treats an absent key as false, so NeedRedirect's true default is lost
        /// there.
        /// </summary>
        public bool LeadBetweenInnerCalls = false;
        public bool LeadWithOutgoingCalls = false;
        public bool LeadWithIncomingCalls = false;
        public bool DDIInLead = false;
        public bool DDIInCallCard = false;
        public bool NeedRedirect = true;
        public bool NeedCloseCallCard = false;
        /// <summary>
        /// SetFromDbData replaces this list wholesale; when it is empty, WebModel shows one blank
        /// rule.
        /// </summary>
        public List<PhoneReplacingRules> PhoneReplacingRules = new List<PhoneReplacingRules> { };
        public int InnerPhoneLength = 3;
        public int ExternalLineDigit = 9;
        /// <summary>
        /// SetFromDbData clears and refills this list in place, so the list instance stays the
        /// same.
        /// </summary>
        public List<WebLineModel> ControlLines { get; set; } = new List<WebLineModel>();
        public List<WebRedirectLineModel> ControlRedirectLines { get; set; } = new List<WebRedirectLineModel>();
        /// <summary>
        /// Maps server line names to external database line names; SetRecordLines rebuilds it.
        /// </summary>
        public Dictionary<string, string> RecordLines { get; set; } = new Dictionary<string, string>();
        public bool saveToLog = false;

        /// <summary>
        /// Only this domain starts as an empty string; the other ini-sourced strings stay null
        /// until Init sets them.
        /// </summary>
        private string domainBitrix24 = "";
        private string domainDaldaren;
        private string user;
        private string password;
        private string filePath;
        private readonly string IniGlobalKey = "global";
        private readonly string IniDaldarenKey = "DaldarenSettings";
        private readonly string dbFileName = "db.sqlite";
        private string appURL;
        private string appKey;
        private string appSecretKey;
        private Dictionary<string, string> accessTokenInfo = new Dictionary<string, string>();
        /// <summary>
        /// Null until SetRecordModel or the SQLRecordModel overload of UpdateRecordModel creates
        /// it.
        /// </summary>
        private SQLRecordModel SQLRecordModel;
        public bool recordWork = false;
        private bool NeedRecord = false;
        /// <summary>
        /// Stays 0 when Init fails before or while reading timeACD.
        /// </summary>
        private int timeACD;


        /// <summary>
        /// Instances made here skip Init; the shared instance comes only from GetInstance.
        /// </summary>
        public Settings() { }
        private static readonly object syncLock = new object();
        /// <summary>
        /// volatile lets the unlocked read in GetInstance see a fully published reference.
        /// </summary>
        private static volatile Settings instance;

        public static Settings GetInstance()
        {
            // Fast path: once the instance exists, callers return without taking the lock.
            if (instance == null)
            {
                lock (syncLock)
                {
                    // Checked again under the lock, because another thread may have created the
                    // instance while this one waited.
                    if (instance == null)
                    {
                        // Published only after Init, so the outer check never hands out a half-set
                        // object.
                        Settings created = new Settings();
                        created.Init();
                        instance = created;
                    }
                }
            }
            return instance;
        }

        /**
         * Метод, инициализирующий настройки из ini-файла
         */
        public void Init()
        {
            // A failure anywhere stops the remaining assignments but keeps those already made.
            try
            {
                // BaseDirectory ends with a separator, so GetDirectoryName yields the base
                // directory itself without that separator.
                string theDirectory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

                IniParser ini = new IniParser((theDirectory + "\\App_Data\\settings.ini"), ";");

                SetDomainBitrix24(ini.GetValue(IniGlobalKey, "server", ""));
                saveToLog = ini.GetBoolean(IniGlobalKey, "saveToLog", false);

                SetDomainDaldaren(ini.GetValue(IniDaldarenKey, "server", ""));
                SetUser(ini.GetValue(IniDaldarenKey, "user", ""));
                SetPassword(ini.GetValue(IniDaldarenKey, "password", ""));

                // The database path is fixed as db.sqlite in the base directory, not in App_Data,
                // and is not read from the ini file.
                SetDbFilePath(theDirectory);

                SetAppURL(ini.GetValue(IniGlobalKey, "appURL", ""));
                SetAppKey(ini.GetValue(IniGlobalKey, "appKey", ""));
                SetAppSecretKey(ini.GetValue(IniGlobalKey, "appSecretKey", ""));
                // With the empty default, a missing timeACD makes Convert.ToInt32 throw a
                // FormatException; since this is the last step, every other value is already set.
                SetTimeACD(System.Convert.ToInt32(ini.GetValue(IniGlobalKey, "timeACD", "")));
            }
            catch (Exception ex)
            {
                // The exception is only logged, so GetInstance still publishes the partly filled
                // instance.
                Output.WriteLine(ex.Message + "\n" + ex.StackTrace);
            }
        }

        public string GetDomainDaldaren()
        {
            return domainDaldaren;
        }
        /// <summary>
        /// Setters for ini-sourced values are private, so only Init changes them.
        /// </summary>
        private void SetDomainDaldaren(string value)
        {
            domainDaldaren = value;
        }
        public string GetUser()
        {
            return user;
        }
        private void SetUser(string value)
        {
            user = value;
        }
        public string GetPassword()
        {
            return password;
        }
        private void SetPassword(string value)
        {
            password = value;
        }
        public string GetDomainBitrix24()
        {
            return domainBitrix24;
        }
        private void SetDomainBitrix24(string value)
        {
            domainBitrix24 = value;
        }
        public string GetDBFilePath()
        {
            return filePath;
        }
        private void SetDbFilePath(string theDirectory)
        {
            filePath = theDirectory + "\\" + dbFileName;
        }

        /// <summary>
        /// Requires a non-null settings dictionary and lines whose entries each have id and number
        /// keys; otherwise a KeyNotFoundException follows. Numeric values go through
        /// Convert.ToInt16 and throw when they are not numeric, and fields set before a throw stay
        /// changed. A flag is true only for the exact string 1. For example, innerPhoneLength 4
        /// with needRedirect 0 gives InnerPhoneLength 4, ExternalLineDigit 9 and NeedRedirect
        /// false.
        /// </summary>
        public void SetFromDbData(Dictionary<string, string> settings, List<Dictionary<string, string>> lines, List<WebRedirectLineModel> webRedirectLineModels)
        {
            this.InnerPhoneLength = settings.ContainsKey("innerPhoneLength") && settings["innerPhoneLength"] != "" ? Convert.ToInt16(settings["innerPhoneLength"]) : 3;
            this.ExternalLineDigit = settings.ContainsKey("ExternalLineDigit") && settings["ExternalLineDigit"] != "" ? Convert.ToInt16(settings["ExternalLineDigit"]) : 9;
            this.LeadBetweenInnerCalls = settings.ContainsKey("leadBetweenInnerCalls") && settings["leadBetweenInnerCalls"] == "1";
            this.LeadWithOutgoingCalls = settings.ContainsKey("leadWithOutgoingCalls") && settings["leadWithOutgoingCalls"] == "1";
            this.LeadWithIncomingCalls = settings.ContainsKey("leadWithIncomingCalls") && settings["leadWithIncomingCalls"] == "1";
            this.DDIInLead = settings.ContainsKey("ddiInLead") && settings["ddiInLead"] == "1";
            this.DDIInCallCard = settings.ContainsKey("ddiInCallCard") && settings["ddiInCallCard"] == "1";
            this.NeedRedirect = settings.ContainsKey("needRedirect") && settings["needRedirect"] == "1";
            this.NeedRecord = settings.ContainsKey("needRecord") && settings["needRecord"] == "1";
            this.NeedCloseCallCard = settings.ContainsKey("needCloseCallCard") && settings["needCloseCallCard"] == "1";
            // The value must be a JSON array of rule objects; an absent or empty value gives an
            // empty list.
            this.PhoneReplacingRules = settings.ContainsKey("phoneReplacingRules") && settings["phoneReplacingRules"] != "" ? JsonConvert.DeserializeObject<List<PhoneReplacingRules>>(settings["phoneReplacingRules"]) : new List<PhoneReplacingRules>();
            this.ControlLines.Clear();
            foreach (Dictionary<string, string> line in lines)
            {
                this.ControlLines.Add(new WebLineModel(line["id"].ToString(), line["number"].ToString()));
            }
            this.ControlRedirectLines.Clear();
            // The caller's list is stored by reference, so later changes to it show here.
            this.ControlRedirectLines = webRedirectLineModels;
        }

        public string GetAppURL()
        {
            return appURL;
        }
        private void SetAppURL(string appURL)
        {
            this.appURL = appURL;
        }

        public string GetAppKey()
        {
            return appKey;
        }
        private void SetAppKey(string appKey)
        {
            this.appKey = appKey;
        }

        public string GetAppSecretKey()
        {
            return appSecretKey;
        }
        private void SetAppSecretKey(string appSecretKey)
        {
            this.appSecretKey = appSecretKey;
        }

        /// <summary>
        /// Get and Set share the dictionary by reference, and nothing is copied.
        /// </summary>
        public Dictionary<string, string> GetAccessTokenInfo()
        {
            return accessTokenInfo;
        }
        public void SetAccessTokenInfo(Dictionary<string, string> accessTokenInfo)
        {
            this.accessTokenInfo = accessTokenInfo;
        }

        public int GetTimeACD()
        {
            return timeACD;
        }
        private void SetTimeACD(int timeACD)
        {
            this.timeACD = timeACD;
        }

        /// <summary>
        /// SetFromDbData also sets NeedRecord from the needRecord key.
        /// </summary>
        public bool IsNeedRecord() {
            return NeedRecord;
        }
        public void SetNeedRecord(bool needRecord)
        {
            this.NeedRecord = needRecord;
        }

        public SQLRecordModel GetSQLRecordModel()
        {
            return SQLRecordModel;
        }
        /// <summary>
        /// Replaces the model; a null or empty dictionary yields SQLType 0 and null strings.
        /// </summary>
        public void SetRecordModel(Dictionary<string, string> recordSettingFromD)
        {
            SQLRecordModel = new SQLRecordModel(recordSettingFromD);
        }

        public bool IsRecordWork()
        {
            return recordWork;
        }
        public void SetRecordWork(bool recordWork)
        {
            this.recordWork = recordWork;
        }

        /// <summary>
        /// Copies every field except SQLQuery and creates the model first if none exists, so a
        /// query stored earlier survives.
        /// </summary>
        public void UpdateRecordModel(SQLRecordModel SQLRecordModel)
        {
            if (this.SQLRecordModel == null)
            {
                this.SQLRecordModel = new SQLRecordModel();
            }
            this.SQLRecordModel.SQLType = SQLRecordModel.SQLType;
            this.SQLRecordModel.SQLDataSource = SQLRecordModel.SQLDataSource;
            this.SQLRecordModel.SQLDataBase = SQLRecordModel.SQLDataBase;
            this.SQLRecordModel.SQLUserName = SQLRecordModel.SQLUserName;
            this.SQLRecordModel.SQLPassword = SQLRecordModel.SQLPassword;
            this.SQLRecordModel.FilePatch = SQLRecordModel.FilePatch;
        }

        /// <summary>
        /// Requires a model created earlier by SetRecordModel or by the other overload; otherwise
        /// this.SQLRecordModel is null and the assignment throws.
        /// </summary>
        public void UpdateRecordModel(string SQLQuery)
        {
            this.SQLRecordModel.SQLQuery = SQLQuery;
        }

        /// <summary>
        /// Each entry needs daldarenLineName and externalBDLineName keys. Dictionary.Add throws on
        /// a repeated line name, and the entries added before it remain.
        /// </summary>
        public void SetRecordLines(List<Dictionary<string, string>> recordLines)
        {
            RecordLines.Clear();
            foreach (Dictionary<string, string> line in recordLines)
            {
                RecordLines.Add(line["daldarenLineName"], line["externalBDLineName"]);
            }
        }
    }
}
