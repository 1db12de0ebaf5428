/*
 * Holds a mutable TimeSpan period read and written through method calls. The value is stored
 * exactly as given with no range check, so zero or negative spans are kept.
 */
using Newtonsoft.Json;
using System;

namespace MIRAController.ViewModels.Utils
{
    public class Delay
    {
        private TimeSpan _period;

        public Delay(TimeSpan period)
        {
            this._period = period;
        }

        public TimeSpan GetPeriod()
        {
            return this._period;
        }

        public void SetPeriod(TimeSpan period)
        {
            this._period = period;
        }
    }
}
