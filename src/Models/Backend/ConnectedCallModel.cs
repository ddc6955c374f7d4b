/*
 * Tracks the timing of a connected call: the constructor fixes the ring and talk start times, and
 * SetEndDate later adds the end time and computes both durations in seconds.
 */
using System;

namespace Brimero.Models.Backend
{
    public class ConnectedCallModel
    {
        /// <summary>
        /// The T is copied literally between date and time; the clock is 24-hour, with no fraction
        /// and no offset.
        /// </summary>
        private readonly string dateFormat = "yyyy-MM-ddTHH:mm:ss";
        public DateTime startRing;
        public DateTime startTalk;
        public DateTime end;

        public string startRingString;
        public string startTalkString;
        public string endString;

        public int durationRing = 0;
        public int durationTalk = 0;

        public ConnectedCallModel(DateTime startRing, DateTime startTalk)
        {
            this.startRing = startRing;
            this.startTalk = startTalk;

            this.startRingString = startRing.ToString(dateFormat);
            this.startTalkString = startTalk.ToString(dateFormat);
        }

        /// <summary>
        /// Until this runs, end is default, endString is null and both durations are 0.
        /// Convert.ToInt32 rounds fractional seconds: ring 10:00:00, talk 10:00:12 and end 10:01:00
        /// give 60 and 48, so the ring duration includes the talk time.
        /// </summary>
        public void SetEndDate(DateTime end)
        {
            this.end = end;
            endString = end.ToString(dateFormat);
            durationRing = Convert.ToInt32((end - startRing).TotalSeconds);
            durationTalk = Convert.ToInt32((end - startTalk).TotalSeconds); 
        }

        public long GetDurationRing()
        {
            return durationRing;
        }
        public long GetDuration1()
        {
            return durationRing;
        }
    }
}
