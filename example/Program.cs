// The host example: does the Crestron host's part through the host stand-in (stubs/Crestron) and
// no more. It creates the driver's Platform, submits the installer's values, prints what the driver
// pairs and reports, and hands typed actions to the paired robots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Dreame.Platform;

static class Program
{
	/// <summary>
	/// Keyed by robot Id, so pairing the same Id again replaces the earlier entry; every access
	/// locks it because the Paired handler and the input loop both use it.
	/// </summary>
	static readonly Dictionary<string, PairedDevice> robots = new Dictionary<string, PairedDevice>();

	static int Main(string[] args)
	{
		// Username, password and server address are required, and region is optional; too few
		// arguments print the usage and exit with code 2.
		if (args.Length < 3)
		{
			Console.WriteLine("usage: DreameExample <username> <password> <server address> [region]");
			return 2;
		}
		var resources = new DriverImplementationResources { Log = line => Console.WriteLine("log: " + line) };
		// Each paired robot is stored, wired so that every change reprints it and every alert
		// prints, and then shown once at once.
		resources.Paired += robot =>
		{
			lock (robots)
				robots[robot.Id] = robot;
			robot.Changed += show;
			robot.Alerted += (r, message) => Console.WriteLine($"ALERT {name(r)}: {message}");
			Console.WriteLine($"paired {robot.Id}");
			show(robot);
		};
		var platform = new Platform(new DriverControllerCreationArgs(Path.Combine(Path.GetTempPath(), "dreame-example")), resources);
		var configuration = platform.ConfigurationController;
		// Secret and Saved items print as "***" so their values stay off the console.
		foreach (var item in configuration.Args.Definition.Items)
			Console.WriteLine($"item {item.Id} ({item.Kind}{(item.Required ? ", required" : "")}): {item.Label} = {(item.Kind == ConfigurationItemKind.Secret || item.Kind == ConfigurationItemKind.Saved ? "***" : item.Value?.ToString())}");
		var values = new Dictionary<string, DriverEntityValue?> { ["username"] = args[0], ["password"] = args[1], ["address"] = args[2] };
		if (args.Length > 3)
			values["region"] = args[3];
		// The values are submitted as the step "hide_configuration"; a null result counts as no
		// errors.
		foreach (var error in configuration.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.StepValuesSubmitted, "hide_configuration", values) ?? new ConfigurationItemErrors())
			Console.WriteLine($"error on {error.Key}: {error.Value}");

		string line;
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
		{
			// Splitting into at most three words keeps everything after the robot in one word, so
			// "mode kitchen suction high" gives ["mode", "kitchen", "suction high"].
			var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			var robot = words.Length > 1 ? find(words[1]) : null;
			string refused = null;
			switch (words.FirstOrDefault())
			{
				case "list":
					lock (robots)
						robots.Values.ToList().ForEach(show);
					continue;
				case "debug":
					resources.SetDebugging(words.Length > 1 && words[1] == "on");
					continue;
				case "start":
				case "stop":
					// Invoke answers null when the action is accepted, and robot?. also gives null
					// when there is no robot, so the result line checks robot first.
					refused = robot?.Invoke(words[0]);
					break;
				case "program":
				case "command":
					refused = words.Length > 2 ? robot?.Invoke(words[0], words[2]) : "missing value";
					break;
				case "mode":
					// The rest splits once more, so "suction high" becomes Invoke("mode.suction",
					// "high").
					var mode = words.Length > 2 ? words[2].Split(' ', 2) : new string[0];
					refused = mode.Length == 2 ? robot?.Invoke("mode." + mode[0], mode[1]) : "usage: mode <robot> <suction|water> <choice>";
					break;
				default:
					Console.WriteLine("commands: list, start|stop <robot>, program <robot> <room>, command <robot> <pause|resume|dock|locate>, mode <robot> <suction|water> <choice>, debug on|off, quit");
					continue;
			}
			// A missing robot wins over any refusal, so "program" without a value on an unknown
			// robot prints "no such robot".
			Console.WriteLine(robot == null ? "no such robot" : refused == null ? "ok" : "refused: " + refused);
		}
		// Reached on "quit" or at the end of input.
		platform.Dispose();
		return 0;
	}

	static PairedDevice find(string key)
	{
		lock (robots)
			return robots.Values.FirstOrDefault(r => r.Id == key || string.Equals(name(r), key, StringComparison.OrdinalIgnoreCase));
	}

	static string name(PairedDevice robot)
	{
		// Falls back to the Id only when there is no "name" value; a null value gives null.
		return robot.Values.TryGetValue("name", out var value) ? value?.ToString() : robot.Id;
	}

	static void show(PairedDevice robot)
	{
		var values = robot.Values;
		// Missing keys print as empty text.
		string text(string key) => values.TryGetValue(key, out var value) ? value?.ToString() : string.Empty;
		Console.WriteLine($"{name(robot)} [{robot.Id}] {text("status")} '{text("statusText")}' program: {text("program")} of [{text("programs")}]"
			+ $" suction: {text("mode.suction")} water: {text("mode.water")} commands: [{text("commands")}] details: [{text("details")}]");
	}
}
