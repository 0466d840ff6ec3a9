/*
 * Tests the shared Ble.Current adapter against devices placed in the simulated radio. The tests
 * cover scanning, connecting and disconnecting, the list a Scan() subscriber receives, and a link
 * lost when a device leaves range. Each test uses its own device names and checks results through
 * the adapter's observable values and its name lookups.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BleAdapters;
using Common.Ble;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Simulated;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    public class BleTests
    {
        /// <summary>
        /// Name prefixes that mark a drone; the same array starts the scan and builds the matcher
        /// that filters its results.
        /// </summary>
        static readonly string[] Prefixes = { "AT66" };

        [Fact]
        public void ScanListsTheDroneAndThePrefixRuleLeavesOutOtherNames()
        {
            var drone = new SimulatedDevice("AT66_SCAN");
            var other = new SimulatedDevice("KEYBOARD_9");
            SimulatedRadio.Instance.Add(drone);
            SimulatedRadio.Instance.Add(other);
            try
            {
                Ble.Current.StartScan(10, Prefixes);
                // Only the two devices added here are counted, because the shared discovery list
                // can also hold other devices.
                WaitUntil(() => Ble.Current.OnDiscoveries.Value.Count(d => d == drone || d == other) == 2, "both discovered");
                var matcher = new BleWiring.AnyPrefixMatcher(Prefixes);
                // The scan reports both names, and the prefix matcher is what drops KEYBOARD_9, so
                // only AT66_SCAN is expected.
                Assert.Equal(new[] { "AT66_SCAN" }, Ble.Current.OnDiscoveries.Value.Where(d => d == drone || d == other).Where(matcher.Invoke).Select(d => d.Name));
            }
            finally
            {
                Ble.Current.StopScan();
                SimulatedRadio.Instance.Remove(drone);
                SimulatedRadio.Instance.Remove(other);
            }
        }

        [Fact]
        public void ConnectThenDisconnectMovesTheDroneInAndOutOfTheConnectedList()
        {
            var drone = new SimulatedDevice("AT66_LINK");
            SimulatedRadio.Instance.Add(drone);
            var lost = new List<string>();
            // Losses are collected by name, so the disconnect below is awaited through
            // OnDeviceLost rather than through the connected state.
            using var _ = Ble.Current.OnDeviceLost.Subscribe(d => lost.Add(d.Name));

            Ble.Current.Connect(drone);
            WaitUntil(() => Ble.Current.IsConnected(new[] { "AT66_LINK" }), "connected");
            Assert.Same(drone, Ble.Current.GetConnected(new[] { "AT66_LINK" }).Value);
            Assert.Contains(drone, Ble.Current.OnConnectedDevices.Value);

            Ble.Current.Disconnect(drone);
            WaitUntil(() => lost.Contains("AT66_LINK"), "disconnected");
            Assert.Null(Ble.Current.GetConnected(new[] { "AT66_LINK" }));
            SimulatedRadio.Instance.Remove(drone);
        }

        [Fact]
        public void AFollowedConnectIsPassedOnOnceEvenWhenItLandedFirst()
        {
            var drone = new SimulatedDevice("AT66_FIRST");
            var later = new SimulatedDevice("AT66_LATER");
            SimulatedRadio.Instance.Add(drone);
            SimulatedRadio.Instance.Add(later);
            Ble.Current.Connect(drone);
            WaitUntil(() => Ble.Current.IsConnected(new[] { "AT66_FIRST" }), "connected");
            var passed = new List<List<IDevice>>();
            // The subscription starts only after AT66_FIRST is already connected, and the later
            // connect happens while it is open.
            using (Ble.Current.Scan().Subscribe(passed.Add))
            {
                Ble.Current.Connect(later);
                WaitUntil(() => Ble.Current.IsConnected(new[] { "AT66_LATER" }), "the later one connected");
            }
            // Exactly one list reached the subscriber, and it already holds the device that
            // connected before the subscription.
            Assert.Contains(drone, Assert.Single(passed));
            SimulatedRadio.Instance.Remove(drone);
            SimulatedRadio.Instance.Remove(later);
        }

        [Fact]
        public void ALostConnectionLeavesTheListAndReachesOnConnectionError()
        {
            var drone = new SimulatedDevice("AT66_LOST");
            SimulatedRadio.Instance.Add(drone);
            var errors = new List<DeviceErrorEventArgs>();
            using var _ = Ble.Current.OnConnectionError.Subscribe(errors.Add);
            Ble.Current.Connect(drone);
            WaitUntil(() => Ble.Current.IsConnected(new[] { "AT66_LOST" }), "connected");

            // Taking the device out of range is what breaks the link; no Disconnect call is made.
            SimulatedRadio.Instance.Remove(drone);

            // Nothing is awaited after Remove, so all three checks depend on the loss being
            // handled by the time Remove returns.
            Assert.Same(drone, Assert.Single(errors).Device);
            Assert.False(Ble.Current.IsConnected(new[] { "AT66_LOST" }));
            Assert.DoesNotContain(drone, Ble.Current.OnConnectedDevices.Value);
        }
    }
}
