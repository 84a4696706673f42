/*
 * Exposes one appliance to the host as named values and turns the host's named actions into calls
 * on it. values() builds the state from the current appliance object, and onAction() checks the
 * same flags and lists before acting, so an action is refused with a reason whenever the matching
 * value shows it unavailable. updateDevice swaps in the newer appliance object that both of them
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// One appliance paired with the host: shows its state and hands the host's actions to it
	/// when the appliance allows them.
	/// </summary>
	public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
	{
		private SOLNOTECApplianceDevice appliance;

		public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice appliance, bool isAppliance, string id) :
			base(owner, id ?? appliance.ID)
		{
			this.appliance = appliance;
			UxCategory = isAppliance ? DeviceUxCategory.Appliance : DeviceUxCategory.Generic;
			// The lambda reads this.appliance when it runs, so a remade extension starts from the
			// latest appliance given to updateDevice; id is the original argument, so a null id is
			// again taken from that appliance's ID.
			remake = testing => new CPLLCSDKPairedAppliance(owner, this.appliance, isAppliance, id) { isTesting = testing };
		}

		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			// A device of another type, or null, leaves the current appliance in place.
			appliance = device as SOLNOTECApplianceDevice ?? appliance;
		}

		/// <summary>Raises an alert on the host and shows the appliance's last one.</summary>
		public void alert(string message)
		{
			onConsole?.Invoke("CPLLCSDKPairedAppliance::alert() " + message);
			raiseAlert(message);
			onUpdate();
		}

		protected override Dictionary<string, DriverEntityValue?> values()
		{
			// Reading the field once keeps every value in this call from the same appliance
			// object, even if updateDevice swaps it meanwhile.
			var a = appliance;
			var values = base.values();
			values["name"] = a.Name;
			values["manufacturer"] = a.Manufacturer;
			values["model"] = a.Model;
			values["type"] = a.applianceType;
			values["available"] = a.isAvailable;
			values["status"] = a.status.ToString();
			values["statusText"] = a.statusText;
			values["programs"] = a.programs.ToArray();
			values["program"] = a.program;
			values["canStart"] = a.hasStart && a.canStart;
			values["canStop"] = a.hasStop && a.canStop;
			values["commands"] = a.commands.Where(c => c.enabled).Select(c => c.id).ToArray();
			foreach (var m in a.modes)
			{
				// A mode with id "temp" yields the keys mode.temp and mode.temp.choices; onAction
				// matches the same "mode." prefix.
				values["mode." + m.id] = m.value;
				values["mode." + m.id + ".choices"] = m.choices.ToArray();
			}
			values["details"] = a.details.ToArray();
			values["lastAlert"] = a.lastAlert;
			return values;
		}

		protected override string onAction(string action, DriverEntityValue? value)
		{
			var a = appliance;
			var text = value?.ToString() ?? string.Empty;
			switch (action)
			{
				case "start":
					if (!a.hasStart || !a.canStart)
						return "the appliance cannot start now";
					a.setStart();
					return null;
				case "stop":
					if (!a.hasStop || !a.canStop)
						return "the appliance cannot stop now";
					a.setStop();
					return null;
				case "program":
					if (!a.canControl || !a.programs.Contains(text))
						return "no program " + text;
					a.setProgram(text);
					return null;
				case "command":
					if (!a.canControl || !a.commands.Any(c => c.id == text && c.enabled))
						return "command " + text + " is not available now";
					a.setCommand(text);
					return null;
			}
			// Any action other than the four above is tried as a mode, and one matching no mode
			// goes to the base class.
			var mode = a.modes.FirstOrDefault(m => "mode." + m.id == action);
			if (mode == null)
				return base.onAction(action, value);
			if (!a.canControl || !mode.enabled || !mode.choices.Contains(text))
				return "mode " + mode.id + " cannot be set to " + text;
			a.setMode(mode.id, text);
			return null;
		}
	}
}
