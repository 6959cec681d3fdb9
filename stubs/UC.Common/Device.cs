// Stand-in for the UC client's device host (UC.Common.Device): the base that the client loads a device module through.
using System;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Device.Features;
using UC.Common.Logging;

namespace UC.Common.Device
{
    public enum DeviceType { RingCentral, Sip }
    public enum DeviceClass { HardPhone, SoftPhone, RingOut, IpPhone }
    public enum FeatureType { Telephony, PeerAvailability, CallHistory }
    public enum HookState { On, Off, Ringing, OffHold, Busy }

    public interface IFeature
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name) { Name = name; }
        public string Name { get; }
        public DeviceType DeviceType { get; set; }
    }

    public class DialingEndpoint
    {
        public string Id { get; set; }
        public string LineId { get; set; }
    }

    public class DialingEndpointInfo : DialingEndpoint
    {
        public DialingEndpointInfo(string id, string lineId, string name, DeviceClass deviceClass, bool isDefault = false)
        {
            Id = id;
            LineId = lineId;
            Name = name;
            DeviceClass = deviceClass;
            IsDefault = isDefault;
        }

        public string Name { get; }
        public DeviceClass DeviceClass { get; }
        public bool IsDefault { get; }
        public int Ordinal { get; set; }
    }

    public class DeviceLoadInfo
    {
        public DialingEndpoint[] DialingEndpoints { get; set; }
        public string Host { get; set; }
        public string ExternalTel { get; set; }
        public string PlatformVersion { get; set; }
    }

    public class KeepAliveState
    {
        public object InitialState { get; set; }
        public int NextIterationDelay { get; set; } = 10000;
    }

    public abstract class DeviceBase
    {
        private CancellationTokenSource _stop;
        private Task _loop;
        private TaskCompletionSource<bool> _force = new TaskCompletionSource<bool>();

        protected DeviceBase(DeviceType type)
        {
            CallHub = new CallHub(this);
        }

        public DeviceLoadInfo LoadInfo { get; private set; }
        public CallHub CallHub { get; }
        public Contact OwnerContactInt { get; protected set; }
        public Contact OwnerContactExt { get; protected set; }
        public bool IsReady { get; private set; }
        public HookState HookState { get; private set; }

        protected abstract Task<object> InnerLoad(DeviceLoadInfo info);
        protected abstract Task InnerUnload(bool reset);
        protected abstract Task KeepAliveProc(KeepAliveState state);
        public abstract IFeature GetFeature(FeatureType type);

        public async Task Load(DeviceLoadInfo info)
        {
            LoadInfo = info;
            var state = new KeepAliveState { InitialState = await InnerLoad(info) };
            _stop = new CancellationTokenSource();
            _loop = KeepAliveLoop(state, _stop.Token);
        }

        public async Task Unload(bool reset)
        {
            _stop?.Cancel();
            if (_loop != null) await _loop;
            await InnerUnload(reset);
        }

        /// <summary>Ends the current wait of the keep-alive loop, or the next one when a pass is running.</summary>
        protected void ForceKeepAlive() => _force.TrySetResult(true);

        protected void ReadyState(bool ready, HookState hookState = HookState.On)
        {
            IsReady = ready;
            HookState = hookState;
        }

        public Contact CreateContact(ContactInfo info) => Contact.Create(info);

        private async Task KeepAliveLoop(KeepAliveState state, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                var force = _force = new TaskCompletionSource<bool>();
                try
                {
                    await KeepAliveProc(state);
                }
                catch (Exception e)
                {
                    Logger.Error("Keep-alive pass failed: " + e.Message);
                }

                // A forced pass still waits a second, so a failing check cannot spin.
                await Task.WhenAny(Task.Delay(Math.Min(1000, state.NextIterationDelay), stop));
                await Task.WhenAny(Task.Delay(Math.Max(0, state.NextIterationDelay - 1000), stop), force.Task);
            }
        }
    }
}
