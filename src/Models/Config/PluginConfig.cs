/*
 * Reads the plug-in's settings from config.json in the front office's configs folder and
 * deserializes them with Json.NET. Each entry of Versions is read by the nested converter as a V1,
 * a V2 or a plain ConfigVersion, according to its VersionType text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.AutoClosing.App.Models.Config
{
	/// <summary>
	/// Настройки из config.json в папке настроек плагина
	/// </summary>
	public class PluginConfig : IPluginConfig
	{
		public const string FileName = "config.json";

		public ClosedTypes ClosedTypes { get; set; }

		[JsonProperty(ItemConverterType = typeof(ConfigVersionConverter))]
		public List<ConfigVersion> Versions { get; set; }

		public static PluginConfig Load()
		{
			var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), FileName);

			// A missing file or bad JSON throws here, and the exception leaves the plug-in's
			// constructor, which calls Load.
			return JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(filePath));
		}

		/// <summary>
		/// Reads each section of Versions as the type its VersionType names.
		/// </summary>
		private class ConfigVersionConverter : JsonConverter<ConfigVersion>
		{
			public override bool CanWrite => false;

			public override ConfigVersion ReadJson(JsonReader reader, Type objectType, ConfigVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
			{
				var section = JObject.Load(reader);
				var versionType = (string)section[nameof(ConfigVersion.VersionType)];
				// The match is exact and case-sensitive: "v1" or a missing VersionType gives a
				// bare ConfigVersion, and that section's rule fields are dropped.
				var type = versionType == "V1" ? typeof(V1) : versionType == "V2" ? typeof(V2) : typeof(ConfigVersion);

				return (ConfigVersion)section.ToObject(type, serializer);
			}

			public override void WriteJson(JsonWriter writer, ConfigVersion value, JsonSerializer serializer) => throw new NotSupportedException();
		}
	}
}
