/*
 * Bridges a native Bluetooth LE plugin to the app's IBleTransport interface on macOS and iOS. At
 * startup, Register creates the single instance, captures the main-thread SynchronizationContext
 * and hands the native side a static callback for each event. The public async methods call a
 * native function and park a TaskCompletionSource in a dictionary keyed by device id or request
 * id. The native callbacks post back to the main context, where they complete or fault those
 * sources, record discovered devices or pass values to subscribers. Scanning and connecting first
 * wait until the state callback has reported power on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AOT;
using UnityEngine;

namespace Welrelor.Indoor.Platform.Apple
{
    public sealed class AppleBleTransport : IBleTransport
    {
        private const string Lib = "WelrelorBle";
        /// <summary>
        /// ScanAsync returns only what was discovered during this fixed window, in seconds.
        /// </summary>
        private const int ScanSeconds = 5;

        private delegate void StateCallback(int poweredOn);
        private delegate void DiscoveredCallback(string deviceId, string name, int rssi);
        private delegate void ConnectedCallback(string deviceId, string error);
        private delegate void DisconnectedCallback(string deviceId);
        private delegate void ValueCallback(string deviceId, string characteristic, IntPtr bytes, int length);
        private delegate void ResultCallback(int requestId, string error);

        /// <summary>
        /// Each delegate is held in a static readonly field so it stays reachable for as long as
        /// native code may call it; a delegate created inline for the init call could be
        /// garbage-collected while the plugin still holds its pointer.
        /// </summary>
        private static readonly StateCallback stateCallback = OnState;
        private static readonly DiscoveredCallback discoveredCallback = OnDiscovered;
        private static readonly ConnectedCallback connectedCallback = OnConnected;
        private static readonly DisconnectedCallback disconnectedCallback = OnDisconnected;
        private static readonly ValueCallback valueCallback = OnValue;
        private static readonly ResultCallback resultCallback = OnResult;

        [DllImport(Lib)] private static extern void welrelor_ble_init(
            StateCallback state, DiscoveredCallback discovered, ConnectedCallback connected,
            DisconnectedCallback disconnected, ValueCallback value, ResultCallback result);
        /// <summary>
        /// Takes the requested service UUIDs joined with commas.
        /// </summary>
        [DllImport(Lib)] private static extern void welrelor_ble_scan_start(string servicesCsv);
        [DllImport(Lib)] private static extern void welrelor_ble_scan_stop();
        [DllImport(Lib)] private static extern void welrelor_ble_connect(string deviceId);
        [DllImport(Lib)] private static extern void welrelor_ble_disconnect(string deviceId);
        [DllImport(Lib)] private static extern void welrelor_ble_subscribe(
            int requestId, string deviceId, string service, string characteristic);
        /// <summary>
        /// The withResponse flag crosses as an int: 1 for true, 0 for false.
        /// </summary>
        [DllImport(Lib)] private static extern void welrelor_ble_write(
            int requestId, string deviceId, string service, string characteristic, byte[] bytes, int length, int withResponse);

        public bool IsAvailable { get; private set; }

        public event Action<string> Disconnected;

        /// <summary>
        /// The static callbacks reach all transport state through this one instance, set in
        /// Register.
        /// </summary>
        private static AppleBleTransport instance;
        private static SynchronizationContext main;
        private readonly Dictionary<string, BleDevice> found = new();
        /// <summary>
        /// Keyed by device id, so a second ConnectAsync for the same id replaces the first call's
        /// entry.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<bool>> connecting = new();
        private readonly Dictionary<int, TaskCompletionSource<bool>> requests = new();
        /// <summary>
        /// The key is device id plus characteristic, not service, so subscribing again to the same
        /// pair replaces the earlier handler.
        /// </summary>
        private readonly Dictionary<(string, Guid), Action<byte[]>> subscribers = new();
        /// <summary>
        /// Not readonly: OnState swaps in a fresh source when power is lost after having been on.
        /// </summary>
        private TaskCompletionSource<bool> poweredOn = new();
        /// <summary>
        /// Incremented before use by Track, so request ids start at 1.
        /// </summary>
        private int nextRequest;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // On any other platform nothing is created and neither PlatformServices.Ble nor the
            // callbacks are set up.
            if (Application.platform != RuntimePlatform.OSXPlayer &&
                Application.platform != RuntimePlatform.OSXEditor &&
                Application.platform != RuntimePlatform.IPhonePlayer)
            {
                return;
            }

            // Runs on Unity's main thread before the first scene loads, so this is the context
            // Post sends callback work to.
            main = SynchronizationContext.Current;
            instance = new AppleBleTransport();
            try
            {
                welrelor_ble_init(stateCallback, discoveredCallback, connectedCallback, disconnectedCallback, valueCallback, resultCallback);
                // Only reached if the native init call did not throw, so a missing plugin leaves
                // PlatformServices.Ble unset.
                PlatformServices.Ble = instance;
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
            {
                // Missing build output should be loud in device logs, not invisible.
                Debug.LogWarning($"[ble] native plugin missing ({exception.Message}); trainer connections disabled");
            }
        }

        public async Task<IReadOnlyList<BleDevice>> ScanAsync(IReadOnlyList<Guid> services)
        {
            await WhenPoweredOn();
            // OnDiscovered overwrites by device id, so a device that advertises many times appears
            // once in the result.
            found.Clear();
            // Two services give "guid1,guid2", each in Guid's default lowercase hyphenated form.
            welrelor_ble_scan_start(string.Join(",", services));
            await Task.Delay(TimeSpan.FromSeconds(ScanSeconds));
            welrelor_ble_scan_stop();
            // Copied into a new list, so clearing found on the next scan does not change the
            // returned list.
            return new List<BleDevice>(found.Values);
        }

        public async Task ConnectAsync(string deviceId)
        {
            await WhenPoweredOn();
            var completion = new TaskCompletionSource<bool>();
            connecting[deviceId] = completion;
            welrelor_ble_connect(deviceId);
            // OnConnected completes this, or faults it with an InvalidOperationException carrying
            // the native error text.
            await completion.Task;
        }

        public void Disconnect(string deviceId) => welrelor_ble_disconnect(deviceId);

        public Task SubscribeAsync(string deviceId, Guid service, Guid characteristic, Action<byte[]> onValue)
        {
            // The handler is stored before the native call, so a value posted back to the main
            // context afterwards already finds it.
            subscribers[(deviceId, characteristic)] = onValue;
            var request = Track(out var task);
            welrelor_ble_subscribe(request, deviceId, service.ToString(), characteristic.ToString());
            return task;
        }

        public Task WriteAsync(string deviceId, Guid service, Guid characteristic, byte[] value, bool withResponse)
        {
            var request = Track(out var task);
            welrelor_ble_write(
                request, deviceId, service.ToString(), characteristic.ToString(),
                value, value.Length, withResponse ? 1 : 0);
            return task;
        }

        /// <summary>
        /// Pairs a fresh request id with a pending completion that OnResult later completes or
        /// faults.
        /// </summary>
        private int Track(out Task task)
        {
            var request = ++nextRequest;
            var completion = new TaskCompletionSource<bool>();
            requests[request] = completion;
            task = completion.Task;
            return request;
        }

        /// <summary>
        /// Returns whichever source is current; an awaiter that already holds an older task is not
        /// affected when OnState swaps in a new one.
        /// </summary>
        private Task WhenPoweredOn() => poweredOn.Task;

        // CoreBluetooth callbacks run on its dispatch queue; Unity objects and tasks belong to main.
        private static void Post(Action action) => main.Post(_ => action(), null);

        [MonoPInvokeCallback(typeof(StateCallback))]
        private static void OnState(int on) => Post(() =>
        {
            instance.IsAvailable = on == 1;
            if (on == 1)
            {
                // TrySetResult tolerates repeated power-on reports for an already completed
                // source.
                instance.poweredOn.TrySetResult(true);
            }
            else if (instance.poweredOn.Task.IsCompleted)
            {
                // A source that is still pending is kept, so existing waiters resolve at the next
                // power-on.
                instance.poweredOn = new TaskCompletionSource<bool>();
            }
        });

        [MonoPInvokeCallback(typeof(DiscoveredCallback))]
        private static void OnDiscovered(string deviceId, string name, int rssi) => Post(() =>
        {
            // A null or empty advertised name becomes "Unnamed trainer"; the signal strength is
            // not stored.
            instance.found[deviceId] = new BleDevice(deviceId,
                string.IsNullOrEmpty(name) ? "Unnamed trainer" : name);
        });

        [MonoPInvokeCallback(typeof(ConnectedCallback))]
        private static void OnConnected(string deviceId, string error) => Post(() =>
        {
            // A connection result with no pending ConnectAsync for that id is dropped.
            if (!instance.connecting.TryGetValue(deviceId, out var completion))
            {
                return;
            }

            instance.connecting.Remove(deviceId);
            // A null error string means the native side succeeded.
            if (error == null)
            {
                completion.TrySetResult(true);
            }
            else
            {
                completion.TrySetException(new InvalidOperationException(error));
            }
        });

        [MonoPInvokeCallback(typeof(DisconnectedCallback))]
        private static void OnDisconnected(string deviceId) => Post(() =>
            instance.Disconnected?.Invoke(deviceId));

        [MonoPInvokeCallback(typeof(ValueCallback))]
        private static void OnValue(string deviceId, string characteristic, IntPtr bytes, int length)
        {
            // The pointer is only valid during the callback, so copy before the hop.
            var copy = new byte[length];
            // Copying here, before Post, keeps the bytes valid after the native buffer is gone.
            Marshal.Copy(bytes, copy, 0, length);
            Post(() =>
            {
                // The characteristic is normalised so a short form matches the full UUID given to
                // SubscribeAsync; "2A37" becomes 00002a37-0000-1000-8000-00805f9b34fb.
                if (instance.subscribers.TryGetValue((deviceId, CoreBluetoothUuid(characteristic)), out var onValue))
                {
                    onValue(copy);
                }
            });
        }

        [MonoPInvokeCallback(typeof(ResultCallback))]
        private static void OnResult(int requestId, string error) => Post(() =>
        {
            // Results for ids not in the map are ignored.
            if (!instance.requests.TryGetValue(requestId, out var completion))
            {
                return;
            }

            // The entry is removed before completion, so each request id is settled once.
            instance.requests.Remove(requestId);
            if (error == null)
            {
                completion.TrySetResult(true);
            }
            else
            {
                completion.TrySetException(new InvalidOperationException(error));
            }
        });

        // CoreBluetooth reports 16-bit services as short UUIDs; normalise so lookups match.
        private static Guid CoreBluetoothUuid(string uuid) => uuid.Length == 4
            ? new Guid($"0000{uuid.ToLowerInvariant()}-0000-1000-8000-00805f9b34fb")
            : new Guid(uuid);
    }
}
