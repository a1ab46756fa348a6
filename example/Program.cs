/*
 * Runs a console loop of commands against the published Bluetooth and secure-store services,
 * inside Player.Run so the start hooks in the AppleBleTransport assembly publish those services
 * first. Each standard-input line is split on spaces into words, and Execute is started for it
 * without being awaited, so later lines are read while earlier commands are still running. Execute
 * picks the store or Bluetooth call from the first word, prints the result, and turns any
 * exception into an "error:" line. When input ends, the scene waits for every started command
 * before it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using Welrelor.Indoor.Platform;
using Welrelor.Indoor.Platform.Apple;

namespace Welrelor.Indoor.Example
{
    /// <summary>
    /// Does Unity's part through the player stand-in, then stands in for the game's scripts: one
    /// command a line from standard input, each started at once as a UI event would.
    /// </summary>
    public static class Program
    {
        [DllImport("WelrelorBle")] private static extern void welrelor_stub_power(int on);

        /// <summary>
        /// Player.Run keeps running posted callbacks until this lambda's task completes, so the
        /// scene must stay pending while commands are in flight.
        /// </summary>
        public static void Main() => Player.Run(typeof(AppleBleTransport).Assembly, async () =>
        {
            // Ble stays null when no transport was published, so the handler is attached only when
            // one exists.
            if (PlatformServices.Ble != null)
            {
                PlatformServices.Ble.Disconnected += deviceId => Console.WriteLine($"disconnected {deviceId}");
            }

            // Holds every started command so they can all be awaited once input ends.
            var calls = new List<Task>();
            string line;
            // Read on a pool thread, so that the main thread goes on running the posted callbacks.
            while ((line = await Task.Run(Console.ReadLine)) != null)
            {
                // A blank line gives an empty array, because RemoveEmptyEntries drops empty
                // entries, and Execute ignores it.
                calls.Add(Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            }

            // Execute catches its own exceptions, so this completes even when commands failed.
            await Task.WhenAll(calls);
        });

        private static async Task Execute(string[] words)
        {
            var ble = PlatformServices.Ble;
            var store = PlatformServices.SecureStore;
            try
            {
                // FirstOrDefault gives null for an empty word array, which the null case skips.
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "set":
                        // The value is optional, so "set k" passes null, while a missing key
                        // throws and is printed as an error.
                        store.Set(words[1], words.ElementAtOrDefault(2));
                        break;
                    case "get":
                        Console.WriteLine(store.Get(words[1]) ?? $"nothing stored under {words[1]}");
                        break;
                    case "delete":
                        store.Delete(words[1]);
                        break;
                    // This guard has to come before the separate Bluetooth cases, because the
                    // first matching case wins. With a null ble, each of these commands prints
                    // this message instead of dereferencing null.
                    case "available" or "power" or "scan" or "connect" or "disconnect" or "subscribe" or "write" when ble == null:
                        Console.WriteLine("Bluetooth is disabled: the native plugin is missing");
                        break;
                    case "available":
                        Console.WriteLine(ble.IsAvailable);
                        break;
                    case "power":
                        // Any word other than "on" passes 0, and a missing word throws.
                        welrelor_stub_power(words[1] == "on" ? 1 : 0);
                        break;
                    case "scan":
                        // With no GUIDs after "scan", an empty filter list is passed, and a
                        // malformed GUID throws and is printed as an error.
                        foreach (var device in await ble.ScanAsync(words.Skip(1).Select(Guid.Parse).ToList()))
                        {
                            Console.WriteLine($"{device.Id} {device.Name}");
                        }
                        break;
                    case "connect":
                        await ble.ConnectAsync(words[1]);
                        Console.WriteLine($"connected {words[1]}");
                        break;
                    case "disconnect":
                        ble.Disconnect(words[1]);
                        break;
                    case "subscribe":
                        await ble.SubscribeAsync(words[1], Guid.Parse(words[2]), Guid.Parse(words[3]),
                            value => Console.WriteLine($"value {words[3]} {Convert.ToHexString(value)}"));
                        Console.WriteLine("subscribed");
                        break;
                    case "write":
                        await ble.WriteAsync(words[1], Guid.Parse(words[2]), Guid.Parse(words[3]),
                            Convert.FromHexString(words[4]), words.ElementAtOrDefault(5) != "noresponse");
                        Console.WriteLine("written");
                        break;
                    default:
                        Console.WriteLine($"error: unknown command {words[0]}");
                        break;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error: {exception.Message}");
            }
        }
    }
}
