/*
 * Keeps program settings in a single shared Settings instance that is loaded from and saved to a
 * settings.json file in the program folder. GetProgramSettings should run first: it reads the file
 * section by section, checks each known value, and writes the result back so the file always holds
 * every key. Get and Set reach a section and property by name through reflection on that shared
 * instance, and every Set saves the whole object to disk right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Newtonsoft.Json.Linq;

namespace PrisaTro
{
	public class Settings
	{
		private static readonly string ProgramSettingsPath = App.ProgramPath + "settings.json";
		/// <summary>
		/// The single instance that Get, Set and GetProgramSettings read and write, starting with
		/// the defaults declared in the nested classes.
		/// </summary>
		public static Settings XSecSettings = new();

		public CommonSettings Common { get; set; } = new();
		public EngineSettings Engine { get; set; } = new();
		public ScanSettings Scan { get; set; } = new();
		public UpdateSettings Update { get; set; } = new();

		[return: System.Diagnostics.CodeAnalysis.MaybeNull]
		public static T Get<T>(string section, string property)
		{
			// A section name that matches no property, or a property name that matches nothing in
			// that section, gives null here, and Get then returns default(T).
			var sectionValue = type.GetProperty(section)?.GetValue(XSecSettings);
			var propertyValue = sectionValue?.GetType().GetProperty(property)?.GetValue(sectionValue);
			return propertyValue == null ? default : (T)propertyValue;
		}

		public static void Set<T>(string section, string property, T value)
		{
			var sectionValue = type.GetProperty(section)?.GetValue(XSecSettings);
			var propertyInfo = sectionValue?.GetType().GetProperty(property);
			// Convert.ChangeType turns the value into the property's declared type, so a long 1
			// given for the int CloseAction is stored as int 1.
			propertyInfo?.SetValue(sectionValue, Convert.ChangeType(value, propertyInfo.PropertyType));

			// The file is written even when the section or property name matched nothing, so it
			// always mirrors the current in-memory state.
			var jSettings = JObject.FromObject(XSecSettings);
			File.WriteAllText(ProgramSettingsPath, jSettings.ToString());
		}

		public static void GetProgramSettings()
		{
			if (!File.Exists(ProgramSettingsPath))
			{
				// Writes the values already in memory, which are the declared defaults if nothing
				// has been loaded yet.
				WriteDefaultSettings();
				return;
			}

			JObject jSettings;
			try
			{
				jSettings = JObject.Parse(File.ReadAllText(ProgramSettingsPath, Encoding.UTF8));
			}
			catch
			{
				// Text that does not parse as a JSON object is overwritten with the in-memory
				// values instead of stopping startup.
				WriteDefaultSettings();
				return;
			}

			ParseSection(jSettings, "Common", new Dictionary<string, Action<JToken>>()
			{
				{
					"Language", token =>
					{
						// A language code that is not in this list falls back to en_US.
						XSecSettings.Common.Language = ValidateValue(token.ToString(), new[] { "en_US", "fr_FR", "zh_CN", "zh_TW", "de_DE", "tr_TR" }, "en_US");
					}
				},
				{
					"CloseAction", token =>
					{
						XSecSettings.Common.CloseAction = ValidateValue(token.ToObject<int>(), new[] { 0, 1 }, 0);
					}
				},
			});

			ParseSection(jSettings, "Engine", new Dictionary<string, Action<JToken>>()
			{
				{
					"XSecHeurScan", token =>
					{
						XSecSettings.Engine.XSecHeurScan = token.ToObject<bool>();
					}
				},
				{
					"RavGenericScan", token =>
					{
						XSecSettings.Engine.RavGenericScan = token.ToObject<bool>();
					}
				},
				{
					"RavCloudScan", token =>
					{
						XSecSettings.Engine.RavCloudScan = token.ToObject<bool>();
					}
				},
			});

			ParseSection(jSettings, "Scan", new Dictionary<string, Action<JToken>>()
			{
				{
					"Log", token =>
					{
						XSecSettings.Scan.Log = token.ToObject<bool>();
					}
				},
				{
					"DefaultAction", token =>
					{
						// Only 0 and 1 are accepted, and anything else becomes 1, which matches
						// the declared default.
						XSecSettings.Scan.DefaultAction = ValidateValue(token.ToObject<int>(), new[] { 0, 1 }, 1);
					}
				},
				{
					"BackupBeforeResolve", token =>
					{
						XSecSettings.Scan.BackupBeforeResolve = token.ToObject<bool>();
					}
				},
				{
					"LastScanTime", token =>
					{
						XSecSettings.Scan.LastScanTime = token.ToString();
					}
				}
			});

			ParseSection(jSettings, "Update", new Dictionary<string, Action<JToken>>()
			{
				{
					"Server", token =>
					{
						XSecSettings.Update.Server = ValidateValue(token.ToString(), new[] { "Main", "Mirror" }, "Main");
					}
				},
				{
					"Period", token =>
					{
						// A stored period of 30 minutes becomes 2 hours, while 0 and 3 hours are
						// kept as they are.
						XSecSettings.Update.Period = ValidateTimeSpan(token.ToObject<TimeSpan>(), TimeSpan.FromHours(2));
					}
				},
			});

			// rewrite settings
			File.WriteAllText(ProgramSettingsPath, JObject.FromObject(XSecSettings).ToString());
		}

		private static void ParseSection(JObject jSettings, string sectionName, Dictionary<string, Action<JToken>> propertyActions)
		{
			var section = jSettings[sectionName];
			if (section == null)
				return;

			// Keys in the file that have no entry in the dictionary are ignored, and keys missing
			// from the file leave the current value in place.
			foreach (var (key, action) in propertyActions)
			{
				var token = section[key];
				if (token != null)
				{
					try
					{
						// A token that cannot convert, such as text where a bool is expected,
						// throws here, the exception is discarded, and the property keeps its
						// earlier value.
						action(token);
					}
					catch
					{
					}
				}
			}
		}

		private static T ValidateValue<T>(T value, T[] acceptedValues, T defaultValue)
		{
			if (!acceptedValues.Contains(value))
				return defaultValue;
			return value;
		}

		private static TimeSpan ValidateTimeSpan(TimeSpan value, TimeSpan defaultValue)
		{
			// Zero is let through and any other period under one hour, negative ones included, is
			// replaced by the default.
			if (value < TimeSpan.FromHours(1) && value != TimeSpan.Zero)
				return defaultValue;
			return value;
		}

		private static void WriteDefaultSettings()
		{
			File.WriteAllText(ProgramSettingsPath, JObject.FromObject(XSecSettings).ToString());
		}

		#region classes & values

		private static readonly Type type = typeof(Settings);

		public class CommonSettings
		{
			public string Language { get; set; } = "en_US";
			public int CloseAction { get; set; }
		}

		public class EngineSettings
		{
			public bool XSecHeurScan { get; set; } = true;
			public bool RavGenericScan { get; set; } = true;
			public bool RavCloudScan { get; set; } = true;
		}

		public class ScanSettings
		{
			public bool Log { get; set; } = true;
			public int DefaultAction { get; set; } = 1;
			public bool BackupBeforeResolve { get; set; } = true;
			public string LastScanTime { get; set; } = "Never";
		}

		public class UpdateSettings
		{
			public string Server { get; set; } = "Main";
			public TimeSpan Period { get; set; } = TimeSpan.FromHours(2);
		}

		#endregion
	}
}
