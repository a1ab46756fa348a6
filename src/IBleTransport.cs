using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welrelor.Indoor.Platform
{
    /// <summary>
    /// Bluetooth LE link to trainers; each platform layer publishes its own into PlatformServices.Ble.
    /// </summary>
    public interface IBleTransport
    {
        bool IsAvailable { get; }

        event Action<string> Disconnected;

        Task<IReadOnlyList<BleDevice>> ScanAsync(IReadOnlyList<Guid> services);

        Task ConnectAsync(string deviceId);

        void Disconnect(string deviceId);

        Task SubscribeAsync(string deviceId, Guid service, Guid characteristic, Action<byte[]> onValue);

        Task WriteAsync(string deviceId, Guid service, Guid characteristic, byte[] value, bool withResponse);
    }
}
