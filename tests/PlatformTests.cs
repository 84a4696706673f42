/*
 * End-to-end tests of Platform through the host SDK. Host creates a Platform on a data folder,
 * records each paired device by id along with the alerts it raises, and submits username, password
 * and address as one configuration step. Each test starts a local StandInCloud loaded from
 * account.json, submits its address, waits for robots 1001 and 1002, and then drives actions
 * through PairedDevice.Invoke or changes a robot property on the cloud with set. Everything
 * arrives asynchronously, so results are polled with waitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using DreameStandIn;
using SOLNOTEC.SDK.Dreame.Platform;
using Xunit;

namespace Dreame.Tests
{
	/// <summary>The host's part, through the host stand-in: creates the Platform and submits the installer's values.</summary>
	class Host : IDisposable
	{
		public readonly DriverImplementationResources resources = new DriverImplementationResources();
		public readonly Dictionary<string, PairedDevice> robots = new Dictionary<string, PairedDevice>();
		public readonly List<string> alerts = new List<string>();
		public readonly Platform platform;
		public readonly string data;

		public Host(string data = null)
		{
			// Each Host gets a fresh folder unless one is passed in, which lets a second Host
			// reuse the first one's saved state.
			this.data = data ?? Path.Combine(Path.GetTempPath(), "dreame-test-" + Guid.NewGuid().ToString("N"));
			resources.Paired += robot =>
			{
				// Paired can fire on another thread while the test reads robots, so every access
				// takes the same lock.
				lock (robots)
					robots[robot.Id] = robot;
				// A handler is attached at each pairing, so a re-paired robot reports through its
				// new device object.
				robot.Alerted += (r, message) => { lock (alerts) alerts.Add(message); };
			};
			platform = new Platform(new DriverControllerCreationArgs(this.data), resources);
		}

		public ConfigurationItemErrors submit(string address, string username = "owner@example.com", string password = "vacuum123")
		{
			// Apply returns the errors keyed by configuration item id, and an empty result means
			// the values were accepted.
			return platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.StepValuesSubmitted, "hide_configuration",
				new Dictionary<string, DriverEntityValue?> { ["username"] = username, ["password"] = password, ["address"] = address });
		}

		public PairedDevice robot(string id)
		{
			// Waits up to 15 seconds for the pairing and fails the test if it never comes.
			PlatformTests.waitFor(() => { lock (robots) return robots.ContainsKey(id); });
			lock (robots)
				return robots[id];
		}

		public void Dispose() { platform.Dispose(); }
	}

	public class PlatformTests
	{
		public static int freePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static StandInCloud cloud(int port = 0)
		{
			// A port of 0 means a free port is chosen; a fixed port lets a test start the cloud
			// after the address was submitted.
			var cloud = new StandInCloud(Path.Combine(AppContext.BaseDirectory, "account.json"), port == 0 ? freePort() : port);
			cloud.Start();
			return cloud;
		}

		public static void waitFor(Func<bool> done, int seconds = 15)
		{
			// Checks the condition first, then every 50 ms, and fails through Assert once the
			// deadline passes.
			var until = DateTime.UtcNow.AddSeconds(seconds);
			while (!done())
			{
				Assert.True(DateTime.UtcNow < until, "timed out");
				Thread.Sleep(50);
			}
		}

		public static string text(PairedDevice robot, string key)
		{
			// Returns null both for a missing key and for a null value.
			return robot.Values.TryGetValue(key, out var value) ? value?.ToString() : null;
		}

		static void act(PairedDevice robot, string action, string value, string key, string expected)
		{
			// Invoke returns null on success and a message otherwise, as the removal and licence
			// tests show.
			Assert.Null(robot.Invoke(action, value));
			waitFor(() => text(robot, key) == expected);
		}

		[Fact]
		public void robotIsPairedAndRunsEveryAction()
		{
			using (var stand = cloud())
			using (var host = new Host())
			{
				Assert.Empty(host.submit(stand.address));
				var robot = host.robot("1001");
				host.robot("1002");
				// The unnamed third room is listed as "Room 3".
				waitFor(() => text(robot, "programs") == "Whole Home, Kitchen, Living Room, Room 3");
				Assert.Equal("idle", text(robot, "status"));
				Assert.Contains("100% battery", text(robot, "details"));
				Assert.Contains("Main Brush — 87", text(robot, "details"));

				act(robot, "start", null, "statusText", "Sweeping");
				act(robot, "command", "pause", "status", "paused");
				act(robot, "command", "resume", "status", "running");
				act(robot, "stop", null, "status", "finished");
				act(robot, "program", "Kitchen", "program", "Kitchen");
				act(robot, "start", null, "statusText", "Room Cleaning");
				act(robot, "command", "dock", "statusText", "Returning");
				// Dock has already set "Returning", so this only checks that locate is accepted
				// without changing the state.
				act(robot, "command", "locate", "statusText", "Returning");
				act(robot, "mode.suction", "Strong", "mode.suction", "Strong");
				act(robot, "mode.water", "High", "mode.water", "High");

				// Setting property 2.2 to 12 on the cloud must come through as the "Main brush
				// jammed" alert and lastAlert.
				stand.set("1001", "2.2", 12);
				waitFor(() => { lock (host.alerts) return host.alerts.Contains("Main brush jammed"); });
				Assert.Equal("Main brush jammed", text(robot, "lastAlert"));
			}
		}

		[Fact]
		public void configurationErrorsAreReportedOnTheirItems()
		{
			using (var stand = cloud())
			using (var host = new Host())
			{
				// An empty username is reported on that item alone. A wrong password is reported
				// on both items, and the cloud then holds no token and nothing is paired.
				Assert.Equal(new[] { "username" }, host.submit(stand.address, username: "").Keys);
				Assert.Equal(new[] { "password", "username" }, host.submit(stand.address, password: "wrong").Keys.OrderBy(k => k));
				Assert.Empty(stand.token);
				Assert.Empty(host.robots);
			}
		}

		[Fact]
		public void failedConnectionIsRetried()
		{
			var port = freePort();
			using (var host = new Host())
			{
				// A one-second retry lets the retry land well within waitFor's 15 seconds.
				host.platform.retrySeconds = 1;
				// Nothing listens on this port yet, but the values are still accepted. The cloud
				// starts on the port afterwards and the robot must then pair.
				Assert.Empty(host.submit("http://127.0.0.1:" + port));
				using (cloud(port))
					host.robot("1001");
			}
		}

		[Fact]
		public void savedTokenIsReusedOnTheNextStart()
		{
			using (var stand = cloud())
			{
				string data;
				// The first host is disposed before the second opens the same data folder.
				using (var first = new Host())
				{
					first.submit(stand.address);
					first.robot("1001");
					data = first.data;
				}
				var token = stand.token;
				using (var second = new Host(data))
				{
					Assert.Empty(second.submit(stand.address));
					second.robot("1001");
				}
				// The cloud's token is the one from the first login, so the second start did not
				// log in again.
				Assert.Equal(token, stand.token);
			}
		}

		[Fact]
		public void removedRobotIsPairedAgainOnItsNextChange()
		{
			using (var stand = cloud())
			using (var host = new Host())
			{
				host.submit(stand.address);
				var robot = host.robot("1001");
				// After removal, Invoke returns an error instead of null.
				robot.Remove();
				Assert.NotNull(robot.Invoke("start"));
				stand.set("1001", "3.1", 50);
				// A property change re-pairs the robot as a new PairedDevice object.
				waitFor(() => { lock (host.robots) return host.robots["1001"] != robot; });
				Assert.Contains("50% battery", text(host.robot("1001"), "details"));
				stand.set("1001", "2.2", 12);
				// The alert arrives once, through the new device's handler.
				waitFor(() => { lock (host.alerts) return host.alerts.Count == 1; });
			}
		}

		[Fact]
		public void unlicensedApplianceRefusesActions()
		{
			using (var stand = cloud())
			using (var host = new Host())
			{
				host.submit(stand.address);
				var robot = host.robot("1001");
				host.resources.ExpireLicense();
				// Once the licence has expired, Invoke returns a message mentioning the licence,
				// and after half a second the status is still idle, so nothing was started.
				Assert.Contains("licence", robot.Invoke("start"));
				Thread.Sleep(500);
				Assert.Equal("idle", text(robot, "status"));
			}
		}
	}
}
