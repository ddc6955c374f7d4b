namespace Brimero
{
    internal partial class RanComConnector
    {
        /// <summary>
        /// Seconds between the portal checks of Utils.CheckIntervalConnect; each one that finds
        /// the portal up replays the queued calls.
        /// </summary>
        private const int CheckConnectIntervalSeconds = 5;

        /// <summary>
        /// Joins the exchange: opens the control and redirect lines from Settings, subscribes the
        /// call events and starts the portal check that replays calls queued while it was down.
        /// </summary>
        private void InitController()
        {
            ranComCtrl = RanComController.GetInstance(settings);
            ranComCtrl.SetControlLines(settings.ControlLines);
            ranComCtrl.SetControlRedirectLines(settings.ControlRedirectLines);
            ranComCtrl.OpenLines();
            ranComCtrl.SetAllRancomEvents(RanComCallStateChanged2, RanComNewCall2);
            Utils.CheckIntervalConnect(settings.GetDomainBitrix24(), CheckConnectIntervalSeconds, SendNotSendedCallsToBitrix24);
        }
    }
}
