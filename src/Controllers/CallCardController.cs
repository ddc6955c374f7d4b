/*
 * Renders the call card view for a Bitrix24 placement post. It reads the call ID from the
 * PLACEMENT_OPTIONS JSON and, when DDI display is enabled in settings, looks that ID up among the
 * calls held by the RanCom controller to copy the number and its name into the model. Any failure
 * is logged, and the view still renders with whatever was already set.
 */
using Newtonsoft.Json;
using Brimero.Models;
using Brimero.Models.Backend;
using System;
using System.Linq;
using System.Web.Mvc;

namespace Brimero.Controllers
{
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once InconsistentNaming
    public class CallCardController : Controller
    {
        // ReSharper disable once UnusedMember.Global
        [HttpPost]
        public ActionResult Index(FormCollection fc)
        {
            WebPlacementModel model = new WebPlacementModel();
            try
            {
                // The key check avoids reading an absent field. An empty value also skips
                // everything, so the view gets a default model.
                if (fc.AllKeys.Contains("PLACEMENT_OPTIONS") && fc["PLACEMENT_OPTIONS"].Any())
                {
                    PlacementOptions placementOptions = JsonConvert.DeserializeObject<PlacementOptions>(fc["PLACEMENT_OPTIONS"]);
                    if (!string.IsNullOrEmpty(placementOptions.CALL_ID))
                    {
                        Settings settings = Settings.GetInstance();
                        if (settings.DDIInCallCard)
                        {
                            RanComController rancom = RanComController.GetInstance(settings);
                            foreach (var calls in rancom.newCalls)
                            {
                                foreach (var newCall in calls.Value)
                                {
                                    // There is no break, so if several held calls carry the same
                                    // call ID, the last one visited supplies the DDI.
                                    if (newCall.BitrixCallId!=null && newCall.BitrixCallId.CALL_ID.Equals(placementOptions.CALL_ID))
                                    {
                                        model.DDI = newCall.DDI;
                                        model.DDIName = newCall.DDIName;
                                    }
                                }
                            }
                            model.NeedStateOpenCard = settings.NeedCloseCallCard;
                        }                       
                    }
                }
            }
            catch (Exception exception)
            {
                Output.WriteLine($"CallCardController\n{exception.Message}\n{exception.StackTrace}");
            }

            return View(model);
        }

    }
}
