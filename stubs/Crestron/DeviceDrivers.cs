/*
 * Stand-in for the Crestron controller's driver SDK (Crestron.DeviceDrivers.*), which can't be had
 * off the controller. It holds only what the driver's host classes use: the creation arguments
 * with the configuration definition, the implementation resources with the init logger, the
 * configuration controller that hands configuration values to the driver's apply function, its
 * error list, and the saved values the controller keeps for a driver (a JSON file at the path the
 * creation arguments give, so they survive a restart; in memory when no path is given).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	/// <summary>A configuration value as the controller hands it over.</summary>
	public struct DriverEntityValue
	{
		public object Value { get; }
		public DriverEntityValue(object value) { Value = value; }
		public override string ToString() { return Value?.ToString(); }
	}
}

namespace Crestron.DeviceDrivers.EntityModel
{
	/// <summary>One configuration field the driver declares.</summary>
	public class ConfigurationItem
	{
		public string Id;
		public string Label;
		public string Description;
		public string DefaultValue;
	}

	public class DriverDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}
}

namespace Crestron.DeviceDrivers.SDK
{
	using Crestron.DeviceDrivers.EntityModel;

	public class DriverControllerCreationArgs
	{
		public string ControllerId { get; set; }
		public DriverDefinition Definition { get; } = new DriverDefinition();
		/// <summary>File the controller keeps this driver's saved values in; null keeps them in memory.</summary>
		public string StoragePath { get; set; }
	}

	public class DriverLogger
	{
		public bool DebugEnabled { get; set; }
	}

	public class DriverImplementationResources
	{
		public DriverLogger InitLogger { get; set; }
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	using Crestron.DeviceDrivers.EntityModel.Data;

	/// <summary>Field id to error message, as an apply reports them.</summary>
	public class ConfigurationItemErrors : Dictionary<string, string> { }

	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction { Apply, Validate, Update }

		private readonly DriverControllerCreationArgs args;
		private readonly object padlock = new object();
		private Dictionary<string, string> memory = new Dictionary<string, string>();

		protected DataDrivenConfigurationController(DriverControllerCreationArgs args)
		{
			this.args = args;
		}

		public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		/// <summary>The saved values kept for this driver.</summary>
		public Dictionary<string, string> LoadSavedValues()
		{
			lock (padlock)
			{
				var path = args?.StoragePath;
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
					return new Dictionary<string, string>(memory);
				return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
			}
		}

		/// <summary>Replaces the saved values kept for this driver.</summary>
		public void StoreSavedValues(IDictionary<string, string> values)
		{
			lock (padlock)
			{
				memory = new Dictionary<string, string>(values);
				var path = args?.StoragePath;
				if (string.IsNullOrEmpty(path))
					return;
				var dir = Path.GetDirectoryName(Path.GetFullPath(path));
				Directory.CreateDirectory(dir);
				var temp = path + ".tmp";
				File.WriteAllText(temp, JsonSerializer.Serialize(memory));
				File.Move(temp, path, true);
			}
		}
	}

	/// <summary>
	/// Hands each configuration pass to the driver's functions: the apply function, or the
	/// validate or update function for those actions when the driver gives one.
	/// </summary>
	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		private readonly ApplyConfigurationItemValuesFunc apply;
		private readonly ApplyConfigurationItemValuesFunc validate;
		private readonly ApplyConfigurationItemValuesFunc update;

		public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply,
			ApplyConfigurationItemValuesFunc validate, ApplyConfigurationItemValuesFunc update) : base(args)
		{
			this.apply = apply;
			this.validate = validate;
			this.update = update;
		}

		public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			var func = action == ApplyConfigurationAction.Validate ? validate ?? apply
				: action == ApplyConfigurationAction.Update ? update ?? apply
				: apply;
			return func?.Invoke(action, stepId, values);
		}
	}
}
