/*
 * Keeps an in-memory map of KitchenOrderData keyed by KitchenOrderId, loaded once from
 * externalData.json in the plugin data storage directory when the class is first used. AddData and
 * AddOrUpdate stamp LastUpdated with local time. Save writes the current values back to that file
 * as a JSON array, so changes are only persisted when Save is called.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Plugin.AutoClosing.App.Models;

namespace Plugin.AutoClosing.App.Storage
{
	internal static class ExternalDataStorage
	{
		private static readonly ConcurrentDictionary<Guid, KitchenOrderData> Data;

		static ExternalDataStorage()
		{
			var fileName = "externalData.json";
			var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
			try
			{
				if (!File.Exists(filePath))
				{
					Data = new ConcurrentDictionary<Guid, KitchenOrderData>();

					return;
				}

				// Duplicate KitchenOrderId values make ToDictionary throw, which sends control to
				// the catch below just like a read or parse error.
				Data = new ConcurrentDictionary<Guid, KitchenOrderData>(
					(JsonConvert.DeserializeObject<KitchenOrderData[]>(File.ReadAllText(filePath)) ?? Array.Empty<KitchenOrderData>())
					.ToDictionary(o => o.KitchenOrderId));
			}
			catch
			{
				// On any load failure the store starts empty and the file is overwritten with an
				// empty array.
				Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
				Save();
			}
		}

		public static void AddData(KitchenOrderData item)
		{
			item.LastUpdated = DateTime.Now;
			// TryAdd keeps an existing entry for the same id, yet the passed item's LastUpdated is
			// still changed.
			Data.TryAdd(item.KitchenOrderId, item);
		}

		public static void AddOrUpdate(KitchenOrderData item)
		{
			item.LastUpdated = DateTime.Now;
			Data.AddOrUpdate(item.KitchenOrderId, item, (_, __) => item);
		}

		public static void Save()
		{
			var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "externalData.json");
			var data = Data.Values.ToArray();

			File.WriteAllText(filePath, JsonConvert.SerializeObject(data));
		}

		internal static KitchenOrderData GetData(Guid kitchenOrderId)
		{
			Data.TryGetValue(kitchenOrderId, out KitchenOrderData data);

			return data;
		}

		internal static void RemoveOutdatedData()
		{
			// Entries not updated within the last 24 hours are dropped from memory only; call Save
			// to persist the removal.
			var threshold = DateTime.Now.AddDays(-1);
			var keysToRemove = Data
				.Where(kvp => kvp.Value.LastUpdated < threshold) // если LastUpdated null → такая запись не пройдет
				.Select(kvp => kvp.Key)
				.ToList();
			foreach (var key in keysToRemove)
			{
				Data.TryRemove(key, out _);
			}
		}

		internal static void Remove(KitchenOrderData kitchenOrderData)
		{
			Data.TryRemove(kitchenOrderData.KitchenOrderId, out _);
		}

		/// <summary>
		/// Returns a snapshot array, so callers can iterate it while the map changes.
		/// </summary>
		internal static KitchenOrderData[] GetDataToRead() => Data.Values.ToArray();
	}
}
