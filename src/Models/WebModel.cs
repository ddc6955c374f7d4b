/*
 * Builds the settings page model from the shared Settings and the list of server lines. The
 * internal constructor copies the flags and numbers and ensures at least one phone rule. It also
 * turns the stored line settings into one entry per server line, in server order, and drops stored
 * entries whose names the server does not list. Finally, it presets sample ring, talk and end
 * times. The parameterless constructor leaves everything default so the model can be filled
 * property by property, and the Required and Range attributes mark the limits that validation
 * checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Brimero.Models.Backend;

namespace Brimero.Models
{
    public class WebModel
    {
        public WebModel()
        {

        }

        internal WebModel(Settings settings, List<DaldarenServerLineModel> solladexLines)
        {
            // Scalar values are copied, so later edits here do not change Settings.
            InnerPhoneLength = settings.InnerPhoneLength;
            ExternalLineDigit = settings.ExternalLineDigit;
            LeadBetweenInnerCalls = settings.LeadBetweenInnerCalls;
            LeadWithOutgoingCalls = settings.LeadWithOutgoingCalls;
            LeadWithIncomingCalls = settings.LeadWithIncomingCalls;
            DDIInLead = settings.DDIInLead;
            DDIInCallCard = settings.DDIInCallCard;
            NeedRedirect = settings.NeedRedirect;
            NeedRecord = settings.IsNeedRecord();
            NeedCloseCallCard = settings.NeedCloseCallCard;

            // A non-empty rule list is shared by reference with Settings; an empty one becomes a
            // fresh list with one blank rule, so the list always holds at least one rule.
            if (settings.PhoneReplacingRules.Count > 0)
            {
                PhoneReplacingRulesList = settings.PhoneReplacingRules;
            }
            else
            {
                PhoneReplacingRulesList = new List<PhoneReplacingRules>();
                PhoneReplacingRulesList.Add(new PhoneReplacingRules());
            }

            WebLineModelList = GetWebLineModelList(settings.ControlLines, solladexLines);
            WebRedirectLineModelList = GetWebRedirectLineModelList(settings.ControlRedirectLines, solladexLines);
            // Shared by reference with Settings, and null when Settings has no record model yet.
            SQLRecordModel = settings.GetSQLRecordModel();
            RecordLineModelList = GetRecordLineModelList(settings.RecordLines, solladexLines);

            // Ring and talk get the current time and end gets a time one minute later; the
            // separate Now reads may differ slightly.
            StartRingDateTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            StartTalkDateTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            EndDateTime = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss");
        }
        /// <summary>
        /// The internal constructor does not set this, so it stays false unless assigned.
        /// </summary>
        public bool IsAdmin { get; set; }
        public bool LeadBetweenInnerCalls { get; set; }
        public bool LeadWithOutgoingCalls { get; set; }
        public bool LeadWithIncomingCalls { get; set; }
        public bool DDIInLead { get; set; }
        public bool DDIInCallCard { get; set; }
        public bool NeedRedirect { get; set; }
        public bool NeedRecord { get; set; }
        public bool NeedCloseCallCard { get; set; }

        /// <summary>
        /// Validation accepts 1 to 9; Settings itself does not enforce this range.
        /// </summary>
        [Required]
        [Range(1, 9)]
        public int InnerPhoneLength { get; set; }

        /// <summary>
        /// Validation accepts 1 to 99.
        /// </summary>
        [Required]
        [Range(1, 99)]
        public int ExternalLineDigit { get; set; }

        public List<PhoneReplacingRules> PhoneReplacingRulesList { get; set; }

        public List<WebLineModel> WebLineModelList { get; set; }
        public List<WebRedirectLineModel> WebRedirectLineModelList { get; set; }

        public SQLRecordModel SQLRecordModel { get; set; }

        public List<RecordLineModel> RecordLineModelList { get; set; }

        public string StartRingDateTime { get; set; }
        public string StartTalkDateTime { get; set; }
        public string EndDateTime { get; set; }

        /// <summary>
        /// Yields one entry per server line, in server order, with the number of the first stored
        /// line of the same name, or null. Server lines A and B with stored A→101 give (A, 101) and
        /// (B, null), and a stored C is dropped. With no stored lines, every number is null.
        /// </summary>
        private List<WebLineModel> GetWebLineModelList(List<WebLineModel> controlLines, List<DaldarenServerLineModel> solladexLines)
        {
            List<WebLineModel> webLineModelListResult = new List<WebLineModel>();
            if (controlLines.Count > 0)
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                    if (controlLines.Find(kv => kv.Name.Equals(solladexLine.Name)) != null)
                            webLineModelListResult.Add(new WebLineModel(
                                solladexLine.Name,
                                controlLines.Find(kv => kv.Name == solladexLine.Name).Number));
                    else
                        webLineModelListResult.Add(new WebLineModel(solladexLine.Name, null));
            }
            else
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                {
                    webLineModelListResult.Add(new WebLineModel(solladexLine.Name, null));
                }
            }
            return webLineModelListResult;
        }
        /// <summary>
        /// Marks each server line true when a stored redirect line has the same name, otherwise
        /// false; with no stored lines, all are false. Server lines A and B with stored B give A
        /// false and B true.
        /// </summary>
        private List<WebRedirectLineModel> GetWebRedirectLineModelList(List<WebRedirectLineModel> controlRedirectLines, List<DaldarenServerLineModel> solladexLines)
        {
            List<WebRedirectLineModel> webRedirectLinesResult = new List<WebRedirectLineModel>();
            if (controlRedirectLines.Count > 0)
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                {
                    if (controlRedirectLines.Find(kv => kv.Name == solladexLine.Name) != null)
                    {
                        webRedirectLinesResult.Add(new WebRedirectLineModel(solladexLine.Name, true));
                    }
                    else
                        webRedirectLinesResult.Add(new WebRedirectLineModel(solladexLine.Name, false));
                }
            }
            else
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                {
                    webRedirectLinesResult.Add(new WebRedirectLineModel(solladexLine.Name, false));
                }
            }
            return webRedirectLinesResult;
        }
        /// <summary>
        /// Pairs each server line with its mapped external name from recordLines, or with null when
        /// it is unmapped or no mappings exist; mapped names not on the server are dropped.
        /// </summary>
        private List<RecordLineModel> GetRecordLineModelList(Dictionary<string, string> recordLines, List<DaldarenServerLineModel> solladexLines)
        {
            List<RecordLineModel> recordLineModelsResult = new List<RecordLineModel>();

            if (recordLines.Count > 0)
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                {
                    if (recordLines.ContainsKey(solladexLine.Name))
                    {
                        recordLineModelsResult.Add(new RecordLineModel(
                            solladexLine.Name,
                            recordLines[solladexLine.Name]));
                    }
                    else
                    {
                        recordLineModelsResult.Add(new RecordLineModel(
                            solladexLine.Name,
                            null));
                    }
                }
            }
            else
            {
                foreach (DaldarenServerLineModel solladexLine in solladexLines)
                {
                    recordLineModelsResult.Add(new RecordLineModel(
                        solladexLine.Name,
                        null));
                }
            }
            return recordLineModelsResult;
        }
    }
}
