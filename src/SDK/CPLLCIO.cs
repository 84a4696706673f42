/*
 * Builds a driver's configuration: each add method appends a ConfigurationItem to Args and, for
 * value-bearing kinds, an attribute of the same id to the shared dictionary. apply copies
 * submitted values into both, while storeSaved writes driver-kept values to saved.json and to the
 * controller. addSaved reads that file back, so a stored value becomes the item's default after a
 * restart. Getters read the attributes, not the items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using SOLNOTEC.SDK.Attributes;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// A driver's configuration: the items the host shows the installer, the attributes that hold
	/// their values, and the saved values the driver keeps across a restart in its data folder.
	/// </summary>
	public class CPLLCIO
	{
		private const string pollingKey = "polling";

		/// <summary>
		/// Passed in by the caller and filled here, keyed by item id, so the caller sees every
		/// value the configuration holds.
		/// </summary>
		private readonly Dictionary<string, CPLLCAttribute> attributes;
		private readonly string savedFile;
		/// <summary>
		/// Serializes the read-modify-write of the saved file inside this instance.
		/// </summary>
		private readonly object sync = new object();
		internal readonly List<string> errorKeys = new List<string>();

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();
		public DataDrivenConfigurationController ConfigurationController { get; set; }

		public CPLLCIO(Dictionary<string, CPLLCAttribute> attributes, string serverDataPath)
		{
			this.attributes = attributes;
			savedFile = Path.Combine(serverDataPath, "saved.json");
		}

		public void addStep(string id)
		{
			// Step and Link items carry no attribute, so getString gives null for them.
			add(id, id, string.Empty, string.Empty, ConfigurationItemKind.Step, false);
		}

		public void addLM(string url)
		{
			add("learn_more", "Learn more", url, url, ConfigurationItemKind.Link, false);
		}

		public void addString(string id, string label, string description, string defaultValue, bool optional, bool secret)
		{
			// Optional is inverted into Required, and a secret is only a different item kind; its
			// value is held the same way.
			attribute(add(id, label, description, defaultValue, secret ? ConfigurationItemKind.Secret : ConfigurationItemKind.Text, !optional));
		}

		public void addList(string id, string label, string description, string defaultValue, string[] choices, bool optional)
		{
			var item = add(id, label, description, defaultValue, ConfigurationItemKind.List, !optional);
			item.Choices = choices;
			attribute(item);
		}

		public void addPolling(int defaultSeconds, int minimum, int maximum, bool optional, string label, string description)
		{
			// The item stores the default as text; the attribute keeps the range for
			// getPollingSeconds.
			var item = add(pollingKey, label, description, defaultSeconds.ToString(), ConfigurationItemKind.Number, !optional);
			item.Minimum = minimum;
			item.Maximum = maximum;
			var a = attribute(item);
			a.isNumber = true;
			a.minimum = minimum;
			a.maximum = maximum;
		}

		/// <summary>The items that show the error when the link refuses the login.</summary>
		public void errorsOn(params string[] keys)
		{
			errorKeys.AddRange(keys);
		}

		/// <summary>A value the driver keeps itself, restored from the data folder.</summary>
		public void addSaved(string key, string defaultValue)
		{
			string stored;
			// The stored value, when the file has one, replaces the given default; Saved items are
			// never required.
			var a = attribute(add(key, key, string.Empty, readSaved().TryGetValue(key, out stored) ? stored : defaultValue, ConfigurationItemKind.Saved, false));
			// isSaved makes apply skip this attribute, so submitted values cannot overwrite a
			// driver-kept value.
			a.isSaved = true;
		}

		/// <summary>Puts each item's stored value into it where the host has none yet.</summary>
		public static void fillIn(List<ConfigurationItem> items)
		{
			// Items that already have a value, and steps, are left alone.
			foreach (var item in items.Where(i => i.Value == null && i.Kind != ConfigurationItemKind.Step))
				item.Value = item.Default;
		}

		public void storeSaved(string key, string value, DataDrivenConfigurationController controller)
		{
			onConsole?.Invoke("CPLLCIO::storeSaved() " + key);
			lock (sync)
			{
				CPLLCAttribute a;
				// The attribute is updated only if it was declared, but the file records any key.
				if (attributes.TryGetValue(key, out a))
					a.value = value ?? string.Empty;
				// The whole file is read again and rewritten, so other saved keys survive each
				// store.
				var saved = readSaved();
				saved[key] = value ?? string.Empty;
				Directory.CreateDirectory(Path.GetDirectoryName(savedFile));
				File.WriteAllText(savedFile, JsonConvert.SerializeObject(saved));
			}
			// Called outside the lock; a null value is stored as empty text here as well.
			controller?.Store(key, value ?? string.Empty);
		}

		public string getString(string key)
		{
			CPLLCAttribute a;
			// Null marks an undeclared key, while a declared but empty one gives empty text.
			return attributes.TryGetValue(key, out a) ? a.value : null;
		}

		/// <summary>The polling interval, the given one or the installer's, kept within the declared range.</summary>
		public int getPollingSeconds(int? seconds)
		{
			CPLLCAttribute a;
			if (!attributes.TryGetValue(pollingKey, out a))
				return seconds ?? 0;
			long value;
			if (seconds.HasValue)
				value = seconds.Value;
			else if (!long.TryParse(a.value, out value))
				value = a.minimum;
			// With a range of 10 to 3600, a given 5 becomes 10, 9000 becomes 3600, and installer
			// text "abc" becomes 10.
			return (int)Math.Min(a.maximum, Math.Max(a.minimum, value));
		}

		public string getSaved(string key, string defaultValue)
		{
			var value = getString(key);
			// An empty value counts as missing, just as an undeclared key does.
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		/// <summary>Takes the submitted values into the items and attributes.</summary>
		internal void apply(IDictionary<string, DriverEntityValue?> values)
		{
			foreach (var v in values ?? new Dictionary<string, DriverEntityValue?>())
			{
				CPLLCAttribute a;
				// Unknown keys are dropped, so only declared, non-saved items take submitted
				// values.
				if (!attributes.TryGetValue(v.Key, out a) || a.isSaved)
					continue;
				// The attribute holds the text form, with null as empty, while each item with that
				// id keeps the original entity value.
				a.value = v.Value?.ToString() ?? string.Empty;
				foreach (var item in Args.Definition.Items.Where(i => i.Id == v.Key))
					item.Value = v.Value;
			}
		}

		private ConfigurationItem add(string id, string label, string description, string defaultValue, ConfigurationItemKind kind, bool required)
		{
			var item = new ConfigurationItem { Id = id, Label = label, Description = description, Default = defaultValue, Kind = kind, Required = required };
			Args.Definition.Items.Add(item);
			return item;
		}

		private CPLLCAttribute attribute(ConfigurationItem item)
		{
			var a = new CPLLCAttribute { id = item.Id, label = item.Label, value = item.Default ?? string.Empty, required = item.Required };
			// A second item with the same id replaces the earlier attribute.
			attributes[item.Id] = a;
			return a;
		}

		private Dictionary<string, string> readSaved()
		{
			try
			{
				// A missing file or a JSON null gives an empty set; read or parse errors are
				// reported and also give an empty set.
				if (File.Exists(savedFile))
					return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(savedFile)) ?? new Dictionary<string, string>();
			}
			catch (Exception e)
			{
				onException?.Invoke("CPLLCIO::readSaved()", e);
			}
			return new Dictionary<string, string>();
		}
	}
}
