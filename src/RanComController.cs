/*
 * Keeps one shared connection to a RanCom telephony server, along with the state of lines and
 * calls on it. GetInstance builds the single instance, connecting with retries and loading the
 * server's line names. SetControlLines and SetControlRedirectLines should come before OpenLines,
 * which opens those lines, puts redirect lines in ACD mode and builds recordLines. Handlers
 * attached through SetAllRancomEvents then feed the call collections: newCalls groups waiting
 * calls by called id, while openedCalls and connectedCalls key them by call id. The collections
 * are plain dictionaries and lists, with no locking in this class.
 */
using Newtonsoft.Json;
using Brimero.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Brimero.Models.Backend;

namespace Brimero
{
    class RanComController
    {
        #region private fields
        /// <summary>
        /// volatile makes the unlocked read in GetInstance see the instance only once it is fully
        /// published.
        /// </summary>
        private static volatile RanComController instance;
        private static readonly object syncLock = new object();

        /// <summary>
        /// The stand-in client is created when its assembly is in bin/; otherwise the COM object
        /// is created by CLSID, so the RanCom component must be registered on the machine or
        /// GetInstance throws.
        /// </summary>
        private readonly ValriVia.RanCom ranCom = (ValriVia.RanCom)Activator.CreateInstance(Type.GetType("ValriVia.RanComStandIn, RanComStandIn") ?? Type.GetTypeFromCLSID(new Guid("597FC297-FD13-4A86-9BD2-C43B97586738")));

        private Settings settings;
        private string domainDaldaren;
        private string user;
        private string password;
        private int timeACD;
        /// <summary>
        /// Stays empty until GetLines runs; while it is empty, OpenLines opens nothing.
        /// </summary>
        string[] lineNames = new string[] { };
        /// <summary>
        /// Replaced as a whole by SetControlLines. OpenLines reads whatever list is current when it
        /// runs.
        /// </summary>
        List<WebLineModel> controlLines = new List<WebLineModel>();
        List<WebRedirectLineModel> controlRedirectLines = new List<WebRedirectLineModel>();
        /// <summary>
        /// Ids of lines put in ACD mode, so CloseLines can turn ACD off before closing them.
        /// </summary>
        List<int> lineIdACDModeList = new List<int>();
        /* LineName opened lineId */
        public Dictionary<string, string> recordLines = new Dictionary<string, string>();
        //кол-во звонков которые ожидают принятия в обработку
        public readonly Dictionary<string, List<NewCallModel>> newCalls = new Dictionary<string, List<NewCallModel>>();
        /// <summary>
        /// Filled once by GetLines and kept sorted by name.
        /// </summary>
        public readonly List<DaldarenServerLineModel> listDaldarenLines = new List<DaldarenServerLineModel>();
        /* CallId/NewCallModel */
        private readonly Dictionary<int, NewCallModel> openedCalls = new Dictionary<int, NewCallModel>();
        /* CallId/ConnectedCallModel */
        public readonly Dictionary<int, ConnectedCallModel> connectedCalls = new Dictionary<int, ConnectedCallModel>();
        /* opened LineId/phone */
        public Dictionary<int, ulong> openedLines { get; } = new Dictionary<int, ulong>();
        #endregion

        #region getter setter
        /// <summary>
        /// Stores the reference only. New lines take effect at the next OpenLines or ReOpenLines.
        /// </summary>
        public void SetControlLines(List<WebLineModel> controlLines)
        {
            this.controlLines = controlLines;
        }

        public void SetControlRedirectLines(List<WebRedirectLineModel> controlRedirectLines)
        {
            this.controlRedirectLines = controlRedirectLines;
        }
        #endregion


        #region constructor, singleton
        private RanComController()
        {
        }

        public static RanComController GetInstance(Settings settings)
        {
            // This unlocked check skips the lock once the instance exists.
            if (instance == null)
            {
                lock (syncLock)
                {
                    // Checked again inside the lock so a thread that waited does not build a
                    // second instance.
                    if (instance == null)
                    {
                        // Settings are read only on the first call; later calls return the
                        // existing instance and ignore the argument. It is published only after
                        // InitRanCom, so other threads wait on the lock until it is ready.
                        RanComController created = new RanComController();
                        created.InitRanCom(settings);
                        instance = created;
                    }
                }
            }
            return instance;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Connection failures are logged, not thrown. There are up to 10 attempts 5 seconds apart.
        /// After a 5-minute pause come up to 12 rounds of 2 attempts, each failed round followed by
        /// another 5 minutes, so the worst case waits over an hour while GetInstance holds its
        /// lock. If every attempt fails the method just returns, lineNames stays empty and
        /// OpenLines opens nothing.
        /// </summary>
        private void InitRanCom(Settings settings)
        {
            this.settings = settings;
            domainDaldaren = settings.GetDomainDaldaren();
            user = settings.GetUser();
            password = settings.GetPassword();
            timeACD = settings.GetTimeACD();
            int tryCount = 0;
            bool isSuccessConnect = false;
            do
            {
                try
                {
                    ConnectToDaldarenServer();
                    // Set after GetLines, so a GetLines failure is retried like a failed connect.
                    GetLines();
                    isSuccessConnect = true;
                }
                catch (Exception ex)
                {
                    Output.WriteLine("Error connect to Rancom server: " + ex.Message + "\n" + ex.StackTrace);
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    tryCount++;
                }
            } while (tryCount < 10 && !isSuccessConnect);

            if (!isSuccessConnect)
            {
                int countIterationsInHour = 0;
                // Reset from 10 so the first round gets its own 2 attempts.
                tryCount = 0;
                Thread.Sleep(TimeSpan.FromMinutes(5));
                do
                {
                    do
                    {
                        try
                        {
                            ConnectToDaldarenServer();
                            GetLines();
                            isSuccessConnect = true;
                        }
                        catch (Exception ex)
                        {
                            Output.WriteLine("Error connect to Rancom server: " + ex.Message + "\n" + ex.StackTrace);
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                            tryCount++;
                        }
                    } while (tryCount < 2 && !isSuccessConnect);
                    if (!isSuccessConnect)
                    {
                        Thread.Sleep(TimeSpan.FromMinutes(5));
                        countIterationsInHour++;
                        // Reset so each round again gets 2 attempts.
                        tryCount = 0;
                    }
                } while (countIterationsInHour < 12 && !isSuccessConnect);
            }
        }

        private void ConnectToDaldarenServer()
        {
            Output.WriteLine("Trying connect to RanCom server " + domainDaldaren + ".");
            ranCom.Connect(domainDaldaren, user, password);
            Output.WriteLine("Connect to RanCom server " + domainDaldaren + " completed successfully");
        }

        private void GetLines()
        {
            // The load runs only while the list is empty, so a later retry does not add lines
            // twice.
            if (listDaldarenLines.Count == 0)
            {
                lineNames = ranCom.GetLineNames();
                int i = 0;
                foreach (string lineName in lineNames)
                {
                    // Each model gets its index in the server's order before sorting, so the index
                    // survives the sort. For example, names CO2, CO1 give (0, CO2), (1, CO1),
                    // which sort to CO1 with 1, then CO2 with 0.
                    listDaldarenLines.Add(new DaldarenServerLineModel(i, lineName));
                    i++;
                }
                // Ordinal compare sorts by character codes, so the order does not depend on
                // culture.
                listDaldarenLines.Sort((line1, line2) => string.Compare(line1.Name, line2.Name, StringComparison.Ordinal));
                Output.WriteLine(string.Format("loaded {0} lines", lineNames.Length));
            }
        }
        #endregion

        #region public methods
        public void Disconnect()
        {
            ranCom.Disconnect();
        }

        /// <summary>
        /// recordLines.Add throws on a repeated key and CloseLines clears it, which is why
        /// ReOpenLines runs CloseLines first.
        /// </summary>
        public void OpenLines()
        {
            /* для контроля линий клиента */
            foreach (var line in controlLines)
            {
                // Lines the server did not report are skipped.
                if (lineNames.Length != 0 && lineNames.Contains(line.Name))
                {
                    int lineId = OpenLine(line.Name, line.Number);
                    // -1 means OpenLine failed and logged it; such a line gets no record entry.
                    if (lineId != -1)
                    {
                        if (settings.IsNeedRecord() && settings.RecordLines.ContainsKey(line.Name))
                        {
                            //* важно * для входящих записи идут по префиксу line.Name, для исходящих по lineId
                            recordLines.Add(line.Name.StartsWith("CO") ? line.Name : lineId.ToString(), settings.RecordLines[line.Name]);
                        }
                    }
                }
            }

            /* для переадресации */
            if (settings.NeedRedirect)
            {
                foreach (var line in controlRedirectLines)
                {
                    if (lineNames.Length != 0 && lineNames.Contains(line.Name))
                    {
                        // A fixed phone of 1 is stored for every redirect line so ulong.Parse
                        // succeeds. GetLineDataFromPhone(1) then returns whichever of these comes
                        // first.
                        int lineId = OpenLine(line.Name, "1");
                        if (lineId != -1)
                        {
                            ranCom.SetACDMode(lineId, timeACD);
                            // Listed so CloseLines switches ACD off for this line before closing
                            // it.
                            lineIdACDModeList.Add(lineId);
                            if (settings.IsNeedRecord() && settings.RecordLines.ContainsKey(line.Name))
                            {
                                recordLines.Add(line.Name.StartsWith("CO") ? line.Name : lineId.ToString(), settings.RecordLines[line.Name]);
                            }
                            Output.WriteLine(string.Format("open ACD line id [{0}] timer[{1}]", lineId, timeACD));
                        }
                    }
                }
            }

            /* для записи */
            foreach (var line in settings.RecordLines)
            {
                // Adds settings entries whose value no opened line already uses, keyed by the
                // settings name. A value already stored under a line id is not added again under
                // its name.
                if (!recordLines.Values.Contains(line.Value))
                {
                    recordLines.Add(line.Key, line.Value);
                }
            }
            foreach (var record in recordLines)
            {
                Output.WriteLine("k:" + record.Key + " v:" + record.Value);
            }
        }

        /// <summary>
        /// Turns ACD off for listed lines and closes every opened line, then clears the line state.
        /// newCalls, openedCalls and connectedCalls are left as they are. If a server call throws,
        /// the clears below are not reached.
        /// </summary>
        public void CloseLines()
        {
            foreach (KeyValuePair<int, ulong> line in openedLines)
            {
                if (lineIdACDModeList.Contains(line.Key))
                {
                    ranCom.SetACD(line.Key, false);
                    // {0} prints the whole pair, as [id, phone].
                    Output.WriteLine(string.Format("closed ACD line id [{0}]", line));
                }
                //call when delete line from lineSettings
                ranCom.CloseLine(line.Key);
                Output.WriteLine(string.Format("closed line id [{0}]", line));
            }
            recordLines.Clear();
            lineIdACDModeList.Clear();
            openedLines.Clear();
        }

        /// <summary>
        /// Returns -1 on any failure. The phone is parsed before the line is opened, so a phone
        /// that is not a number leaves no line open on the server. An id that is already present
        /// gives -1 too; that line is tracked already.
        /// </summary>
        public int OpenLine(string key, string phone)
        {
            try
            {
                ulong number = ulong.Parse(phone);
                int lineId = ranCom.OpenLine(key);
                openedLines.Add(lineId, number);
                Output.WriteLine(string.Format("opened line [{0}:{1}], id:{2}", key, phone, lineId));
                return lineId;
            }
            catch (Exception ex)
            {
                Output.WriteLine("Exception: " + ex.Message + "\nkey:" + key + " phone:" + phone + "\n" + ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// The order matters: CloseLines empties recordLines and openedLines, which OpenLines then
        /// adds to.
        /// </summary>
        public void ReOpenLines()
        {
            CloseLines();
            OpenLines();
        }

        /// <summary>
        /// Handlers are added through ComAwareEventInfo, which subscribes to the COM object's event
        /// source. Calling this again adds them again instead of replacing them.
        /// </summary>
        public void SetAllRancomEvents(ValriVia._IRanComEvents_CallStateChanged2EventHandler callStateChanged2,
            ValriVia._IRanComEvents_NewCall2EventHandler newCall2)
        {
            if (ranCom != null)
            {
                new ComAwareEventInfo(typeof(ValriVia._IRanComEvents_Event), "CallStateChanged2")
                    .AddEventHandler(ranCom, callStateChanged2);
                new ComAwareEventInfo(typeof(ValriVia._IRanComEvents_Event), "NewCall2")
                    .AddEventHandler(ranCom, newCall2);
            }
        }

        public void Redirect(int callId, string phone)
        {
            ranCom.Redirect(callId, phone);
        }

        public ValriVia.RanCom GetRanCom()
        {
            return ranCom;
        }

        public KeyValuePair<int, ulong> GetLineDataFromPhone(ulong phone)
        {
            // First throws InvalidOperationException when no opened line has this phone.
            return openedLines.First(kvp => kvp.Value.Equals(phone));
        }

        public long GetDurationCallFromPhone(int callId)
        {
            // Returns the ring duration of a connected call, or 0 for an id not in connectedCalls.
            return this.connectedCalls.ContainsKey(callId) ? this.connectedCalls[callId].GetDurationRing() : 0;
        }

        public void AddToConnectedCalls(int callId, DateTime startRing, DateTime startTalk)
        {
            // Add throws on a call id already present, so check CallIsConnected first.
            this.connectedCalls.Add(callId, new ConnectedCallModel(startRing, startTalk));
        }

        public void AddToOpenedCalls(NewCallModel model)
        {
            // Keyed by CallId. Add throws on a repeated id, so check CallIsOpened first.
            this.openedCalls.Add(model.CallId, model);
        }

        public bool CallIsOpened(int callId)
        {
            return this.openedCalls.ContainsKey(callId);
        }

        public bool CallIsConnected(int callId)
        {
            return this.connectedCalls.ContainsKey(callId);
        }

        /// <summary>
        /// Remove ignores an id that is absent; the same holds for connectedCalls below.
        /// </summary>
        public void RemoveCallFromOpened(int callId)
        {
            this.openedCalls.Remove(callId);
        }

        public void RemoveCallFromConnected(int callId)
        {
            this.connectedCalls.Remove(callId);
        }

        /// <summary>
        /// Добавление вызова, ожидающего обработку
        /// </summary>
        public NewCallModel AddToNewCalls(
            string calledId,
            string callerId,
            int callId,
            int lineId,
            int type,
            string DDI,
            string DDIName,
            int CO
        )
        {
            // openedLines[lineId] throws KeyNotFoundException for a line this controller did not
            // open, before anything is stored.
            var newCall = new NewCallModel(calledId, callerId, callId, lineId, openedLines[lineId], type, DDI, DDIName, CO);
            // Calls are grouped by called id. A call id already in its group is not added again.
            if (!newCalls.ContainsKey(calledId))
            {
                newCalls.Add(calledId, new List<NewCallModel> { newCall });
            }
            else if (newCalls.ContainsKey(calledId) && newCalls[calledId].Count(kv => Equals(kv.CallId, newCall.CallId)) == 0)
            {
                newCalls[calledId].Add(newCall);
            }

            // Returns the stored model, so a repeated call id gives back the earlier model with
            // whatever was set on it since. For example, calls 5 and 6 to 101 form one group, and
            // a second AddToNewCalls for 5 returns the first model for 5.
            return newCalls[calledId].Find(kv => kv.CallId == newCall.CallId);
        }

        public void RemoveFromNewCalls(int lineId)
        {
        }

        public bool IsExistsNewCall(string lineId)
        {
            // The argument is looked up as a called id, the key AddToNewCalls groups by.
            return newCalls.ContainsKey(lineId);
        }

        /// <summary>
        /// Returns the last model in the group with this line id, or a new empty NewCallModel,
        /// never null.
        /// </summary>
        public NewCallModel GetNewCallDataFromLineId(string calledId, int lineId)
        {
            var res = new NewCallModel();
            if (newCalls.ContainsKey(calledId))
            {
                foreach (var model in newCalls[calledId])
                {
                    if (model.LineId == lineId)
                        res = model;
                }
            }
            return res;
        }

        public void SetNewCallBitrixInformation(NewCallModel model, TelephonyExternalCallRegisterResponseModel bitrixModel, string userId)
        {
            if (!this.newCalls.ContainsKey(model.CalledId))
                return;
            for (int i = 0; i < this.newCalls[model.CalledId].Count; i++)
            {
                var newCall = this.newCalls[model.CalledId][i];
                // Matches by line phone, not call id, so every call in the group on the same line
                // gets the information.
                if (newCall.LinePhone == model.LinePhone)
                {
                    this.newCalls[model.CalledId][i].SetBitrixCallInformation(bitrixModel, userId);
                }
            }
        }

        /// <summary>
        /// Removes every call in the group that has the model's line phone. It then drops the group
        /// when it is empty, so IsExistsNewCall turns false.
        /// </summary>
        public void DeleteNewCall(NewCallModel model)
        {
            if (!this.newCalls.ContainsKey(model.CalledId))
                return;
            for (int i = 0; i < this.newCalls[model.CalledId].Count; i++)
            {
                var newCall = this.newCalls[model.CalledId][i];
                if (newCall.LinePhone == model.LinePhone)
                {
                    this.newCalls[model.CalledId].Remove(newCall);
                    // Steps back so the element that moved into slot i is checked. For [A, B, C]
                    // with A and B on the line: removing A leaves [B, C], i returns to 0, B is
                    // removed and C stays.
                    i--;
                }
            }
            if (this.newCalls[model.CalledId].Count == 0)
                this.newCalls.Remove(model.CalledId);
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<DaldarenServerLineModel> GetListDaldarenLines()
        {
            return listDaldarenLines;
        }

        /// <summary>
        /// Returns the live list, which CloseLines clears in place.
        /// </summary>
        public List<int> GetLineIdACDModeList()
        {
            return lineIdACDModeList;
        }
        #endregion
    }
}
