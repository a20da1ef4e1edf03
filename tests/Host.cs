using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Plugin.AutoClosing.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.AutoClosing.App.Tests
{
	/// <summary>
	/// Starts the plug-in on an in-memory front office with the given settings. All runs share one data
	/// folder, since the plug-in reads externalData.json once a process; its one entry is the CloseOnClear test's.
	/// </summary>
	internal static class Host
	{
		internal static readonly string DataFile = Path.Combine(Directory.CreateTempSubdirectory("autoclosing").FullName, "externalData.json");
		internal static readonly Guid StoredKitchenOrderId = Guid.NewGuid();

		static Host() => File.WriteAllText(DataFile,
			JsonConvert.SerializeObject(new[] { new KitchenOrderData { KitchenOrderId = StoredKitchenOrderId, Clear = true } }));

		internal static AutoClosingPlugin Start(FrontOffice office, string settings)
		{
			office.ConfigsDirectory = Directory.CreateTempSubdirectory("autoclosing").FullName;
			office.DataStorageDirectory = Path.GetDirectoryName(DataFile);
			File.WriteAllText(Path.Combine(office.ConfigsDirectory, "config.json"), settings);
			office.Install();
			return new AutoClosingPlugin();
		}

		/// <summary>
		/// Order-status mode with one source without a name, where only the named rule is active.
		/// </summary>
		internal static string V2(string rule, string state, bool balancer = false, bool closeOnClear = false)
		{
			var source = new Dictionary<string, object> { ["Name"] = "" };
			foreach (var name in new[] { "CloseCommonOrders", "CloseDeliveryByCourierOrders", "CloseDeliveryPickUpOrders", "CloseStorageLimitOrders" })
				source[name] = new { IsActive = name == rule, IsUseBalancerStatuses = balancer, ClosureOrderState = state, StorageLimit = 30, OrderTypes = "Доставка" };
			return Settings("OrderStatus", new { VersionType = "V2", CloseOnClear = closeOnClear, OrderSources = new[] { source } });
		}

		/// <summary>
		/// Delivery-status mode (or the given one) where the named V1 rule is active with one flag set.
		/// </summary>
		internal static string V1(string rule, string flag, string closedType = "DeliveryStatus") =>
			Settings(closedType, new Dictionary<string, object> { ["VersionType"] = "V1", [rule] = new Dictionary<string, bool> { ["IsActive"] = true, [flag] = true } });

		private static string Settings(string closedType, object version) =>
			JsonConvert.SerializeObject(new { ClosedTypes = new { ClosedType = closedType }, Versions = new[] { version } });

		internal static T Paid<T>(T order, decimal paid = 100) where T : Order
		{
			order.ResultSum = 100;
			order.OrderType = order.OrderType ?? new OrderType { Name = "Зал" };
			order.Payments.Add(new PaymentItem { Sum = paid });
			return order;
		}
	}
}
