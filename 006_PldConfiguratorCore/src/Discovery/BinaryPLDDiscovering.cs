using System;
using PldConfigurator.Core.Services;
using PldConfigurator.Shared.Models;
using ZennoRix.Devices;

namespace PldConfigurator.Core.Discovery
{
    /// <summary>
    /// The discovery service under the names PldMainCore uses: every device a round finds comes as
    /// DevicePlugged, the end of each round as LostDevice, both on the discovery thread.
    /// </summary>
    internal sealed class BinaryPLDDiscovering
    {
        private readonly DevicesDetectionService _service = new DevicesDetectionService();

        public event EventHandler<TEventArgs<DevDescr>> DevicePlugged;
        public event EventHandler LostDevice;

        public BinaryPLDDiscovering()
        {
            _service.DeviceDetected += (s, e) => DevicePlugged?.Invoke(this, e);
            _service.DiscoveryCycleCompleted += (s, e) => LostDevice?.Invoke(this, e);
        }

        public void StartAsync(DevFamily family)
        {
            if (!_service.IsRunning)
                _service.RunStart(family);
        }

        public void Stop(bool immediately) => _service.RunStop(immediately);
    }
}
