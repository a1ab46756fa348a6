/*
 * xUnit tests that run each body as the scene of Player.Run with the AppleBleTransport assembly,
 * so its start hooks publish PlatformServices before the body runs. The tests cover publishing by
 * platform, scanning with a service filter, connecting and disconnecting, write and indication,
 * waiting while power is off, and the secure store. State is static and shared, so parallel runs
 * are turned off, and changes to Application.platform are undone in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using Welrelor.Indoor.Platform.Apple;
using Xunit;

// Every test shares the transport's static instance and the native stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrelor.Indoor.Platform.Tests
{
    /// <summary>
    /// Each test runs as the scene of the player stand-in, after the start hooks, as in Unity.
    /// </summary>
    public class PlatformTests
    {
        private const string Trainer = "3F2A7C1E-8B4D-4E21-9C6A-1D2E3F4A5B6C";
        private static readonly Guid FitnessMachine = new("00001826-0000-1000-8000-00805f9b34fb");
        private static readonly Guid ControlPoint = new("00002ad9-0000-1000-8000-00805f9b34fb");
        private static readonly byte[] SetTargetPower50 = { 0x05, 0x32, 0x00 };
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [DllImport("WelrelorBle")] private static extern void welrelor_stub_power(int on);

        /// <summary>
        /// Blocks until the body's task completes, rethrowing its failure so xUnit sees it.
        /// </summary>
        private static void Scene(Func<Task> body) => Player.Run(typeof(AppleBleTransport).Assembly, body);

        [Fact]
        public void StartPublishesBothServicesOnApplePlatformsOnly()
        {
            Scene(async () =>
            {
                // Yielding posts the rest of the body to the main queue behind any work already
                // queued, so that work runs before IsAvailable is read.
                await Task.Yield();
                Assert.True(PlatformServices.Ble.IsAvailable);
                Assert.NotNull(PlatformServices.SecureStore);
            });

            // The first scene left both services set, so they are cleared for the nulls below to
            // show that nothing was published.
            PlatformServices.Ble = null;
            PlatformServices.SecureStore = null;
            Application.platform = RuntimePlatform.LinuxPlayer;
            try
            {
                // An empty scene still runs the start hooks, which is all this part checks.
                Scene(() => Task.CompletedTask);
            }
            finally
            {
                Application.platform = RuntimePlatform.OSXPlayer;
            }

            Assert.Null(PlatformServices.Ble);
            Assert.Null(PlatformServices.SecureStore);
        }

        [Fact]
        public void ScanFindsTrainersAdvertisingTheRequestedServices() => Scene(async () =>
        {
            var fitnessMachines = await PlatformServices.Ble.ScanAsync(new[] { FitnessMachine });
            Assert.Equal(new[] { "Smart Trainer" }, fitnessMachines.Select(device => device.Name));
            Assert.Equal(Trainer, fitnessMachines[0].Id);

            var all = await PlatformServices.Ble.ScanAsync(Array.Empty<Guid>());
            // Sorted, because the test does not rely on the order in which the scan reports
            // devices.
            Assert.Equal(new[] { "Smart Trainer", "Unnamed trainer" }, all.Select(device => device.Name).OrderBy(name => name));
        });

        [Fact]
        public void ConnectThenDisconnectRaisesDisconnected() => Scene(async () =>
        {
            var ble = PlatformServices.Ble;
            var disconnected = new TaskCompletionSource<string>();
            // SetResult serves as the handler, completing the task with the id passed to
            // Disconnected.
            ble.Disconnected += disconnected.SetResult;

            await ble.ConnectAsync(Trainer);
            ble.Disconnect(Trainer);
            // WaitAsync turns a missing event into a failure after ten seconds instead of a hang.
            Assert.Equal(Trainer, await disconnected.Task.WaitAsync(Timeout));

            // An unknown id fails the connect with the message "unknown device".
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => ble.ConnectAsync("no-such-trainer"));
            Assert.Equal("unknown device", failure.Message);
        });

        [Fact]
        public void WriteToTheControlPointIsIndicatedToItsSubscriber() => Scene(async () =>
        {
            var ble = PlatformServices.Ble;
            // Writing before a connect must fail with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => ble.WriteAsync(Trainer, FitnessMachine, ControlPoint, SetTargetPower50, true));

            var indicated = new TaskCompletionSource<byte[]>();
            await ble.ConnectAsync(Trainer);
            await ble.SubscribeAsync(Trainer, FitnessMachine, ControlPoint, indicated.SetResult);
            await ble.WriteAsync(Trainer, FitnessMachine, ControlPoint, SetTargetPower50, true);
            // BitConverter.ToString gives dash-separated hex, so the indicated bytes compare as
            // the text "80-05-01".
            Assert.Equal("80-05-01", BitConverter.ToString(await indicated.Task.WaitAsync(Timeout)));
        });

        [Fact]
        public void ConnectWaitsWhileBluetoothIsOff() => Scene(async () =>
        {
            var ble = PlatformServices.Ble;
            await Task.Yield();
            welrelor_stub_power(0);
            // Yields again so queued work from the power change runs before availability is
            // checked.
            await Task.Yield();
            Assert.False(ble.IsAvailable);

            var connect = ble.ConnectAsync(Trainer);
            // Long enough for every posted callback to run had the connect gone ahead.
            await Task.Delay(200);
            // The connect is still pending after the delay, so it waited for power instead of
            // completing or failing.
            Assert.False(connect.IsCompleted);

            welrelor_stub_power(1);
            await connect.WaitAsync(Timeout);
            Assert.True(ble.IsAvailable);
        });

        [Fact]
        public void KeychainSavesReadsAndDeletes() => Scene(() =>
        {
            var store = PlatformServices.SecureStore;
            store.Set("token", "abc");
            Assert.Equal("abc", store.Get("token"));
            store.Delete("token");
            Assert.Null(store.Get("token"));

            // Standard error is captured to read the warning from the failing Set, then restored
            // in finally so later output reaches the real stream.
            var log = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(log);
            try
            {
                store.Set("token", null);
            }
            finally
            {
                Console.SetError(standardError);
            }

            // Setting null must log OSStatus -50 and leave nothing stored under the key.
            Assert.Contains("OSStatus -50", log.ToString());
            Assert.Null(store.Get("token"));
            return Task.CompletedTask;
        });
    }
}
