// Stand-in for the Crestron driver host (the processor's driver runtime), which cannot be had here.
// It holds only the types and members this driver calls, plus the smallest joint a host needs:
// the configuration items it shows and the values it submits, the paired devices the driver hands
// over, and the user's actions handed back. Written from the driver's calls, not from Crestron's SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	/// <summary>One value the host and a driver exchange: text, a flag, a number or a list of texts.</summary>
	public struct DriverEntityValue
	{
		public DriverEntityValue(object value) { Value = value; }
		public object Value { get; }
		public static implicit operator DriverEntityValue(string value) => new DriverEntityValue(value);
		public static implicit operator DriverEntityValue(bool value) => new DriverEntityValue(value);
		public static implicit operator DriverEntityValue(long value) => new DriverEntityValue(value);
		public static implicit operator DriverEntityValue(string[] value) => new DriverEntityValue(value);
		public override string ToString() => Value is string[] list ? string.Join(", ", list) : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
	}
}

namespace Crestron.DeviceDrivers.EntityModel
{
	public enum ConfigurationItemKind { Step, Link, Text, Secret, List, Number, Saved }

	/// <summary>One item the host shows the installer.</summary>
	public class ConfigurationItem
	{
		public string Id, Label, Description, Default;
		public ConfigurationItemKind Kind;
		public bool Required;
		public string[] Choices;
		public long Minimum, Maximum;
		public DriverEntityValue? Value;
	}

	public class ConfigurationDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}

	public class DataDrivenConfigurationArgs
	{
		public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public enum DeviceUxCategory { Appliance, Generic }

	/// <summary>The items in error after a submission, each with its message.</summary>
	public class ConfigurationItemErrors : Dictionary<string, string> { }

	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction { StepValuesSubmitted, StepUndo }

		protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args) { Args = args; }
		public DataDrivenConfigurationArgs Args { get; }

		/// <summary>The host submits a step's values; the answer lists the items in error.</summary>
		public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		/// <summary>The driver keeps a value of its own (one nobody enters) with the host.</summary>
		public void Store(string id, DriverEntityValue? value)
		{
			foreach (var item in Args.Definition.Items.Where(i => i.Id == id))
				item.Value = value;
		}
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

		public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) : base(args)
		{
			this.apply = apply;
		}

		public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => apply(action, stepId, values);
	}

	/// <summary>
	/// A device the driver paired with the host: the host shows its values and alerts, hands the
	/// user's actions back through Act, and may remove it.
	/// </summary>
	public class PairedDevice
	{
		private Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();

		public PairedDevice(string id, DeviceUxCategory category) { Id = id; UxCategory = category; }
		public string Id { get; }
		public DeviceUxCategory UxCategory { get; }
		public IReadOnlyDictionary<string, DriverEntityValue?> Values { get { lock (this) return values; } }

		public event Action<PairedDevice> Changed;
		public event Action<PairedDevice, string> Alerted;
		public event Action<PairedDevice> Removed;

		/// <summary>Set by the driver: carries out an action, answers why it refused or null.</summary>
		public Func<string, DriverEntityValue?, string> Act;

		public void Publish(IDictionary<string, DriverEntityValue?> fresh)
		{
			lock (this)
			{
				if (fresh.Count == values.Count && fresh.All(v => values.TryGetValue(v.Key, out var old) && old?.ToString() == v.Value?.ToString()))
					return;
				values = new Dictionary<string, DriverEntityValue?>(fresh);
			}
			Changed?.Invoke(this);
		}

		public void Alert(string message) => Alerted?.Invoke(this, message);

		public string Invoke(string action, DriverEntityValue? value = null) => Act == null ? "not paired" : Act(action, value);

		public void Remove() => Removed?.Invoke(this);
	}
}

namespace Crestron.DeviceDrivers.SDK
{
	public class DriverControllerCreationArgs
	{
		public DriverControllerCreationArgs(string dataPath) { DataPath = dataPath; }

		/// <summary>The folder the driver may keep its files in.</summary>
		public string DataPath { get; }
	}

	/// <summary>What the host lends a driver: its log, debugging, licensing and pairing.</summary>
	public class DriverImplementationResources
	{
		public Action<string> Log;
		public event Action<PairedDevice> Paired;
		public event Action DebuggingChanged;
		public event Action LicenseExpired;
		public bool Debugging { get; private set; }

		public void SetDebugging(bool on)
		{
			Debugging = on;
			DebuggingChanged?.Invoke();
		}

		public void ExpireLicense() => LicenseExpired?.Invoke();

		public void Pair(PairedDevice device) => Paired?.Invoke(device);
	}
}
