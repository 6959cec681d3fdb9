/*
 * Tracks a telephony call along with a per-call state object holding a party id, which is cast
 * from each update's data. The constructor sets the state, and Update replaces it only when the
 * cast yields non-null. Actions hides hold, DTMF and recording, and allows Answer only while
 * ringing.
 */
using System;
using RingCentral;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Misc;

namespace Device.RingCentral
{
    public class RingCentralCall : Call
    {
        public class StateObject
        {
            public String PartyId { get; set; }
        }

        protected internal RingCentralCall(ITelephonyFeature parent, CallUpdateInfo info) : base(parent, info)
        {
            CurrentState = info.Data.Cast<StateObject>();
        }

        public StateObject CurrentState { get; private set; }

        /// <inheritdoc/>
        public override CallAction Actions
        {
            get
            {
                // This starts from the base flags and clears the unsupported ones.
                CallAction result = base.Actions;
                result &= ~CallAction.HoldResume; //现阶段不支持通话hold
                result &= ~CallAction.DialDTMF; //现阶段不支持拨打DTMF
                result &= ~CallAction.StartRecord;//现阶段不支持开始录音
                result &= ~CallAction.StopRecord; //现阶段不支持停止录音
                if (CallState != CallState.Ringing)
                {
                    result &= ~CallAction.Answer; //现阶段只有振铃才可以接听
                }
                return result;
            }
        }

        /// <inheritdoc/>
        public override UpdateResult Update(CallUpdateInfo info)
        {
            // The base update runs first, and its result is returned unchanged.
            UpdateResult result = base.Update(info);
            var state = info.Data.Cast<StateObject>();
            // A null cast keeps the previous state, so an update without state data doesn't erase
            // the party id.
            if (state != null)
            {
                CurrentState = state;
            }
            return result;
        }
    }
}
