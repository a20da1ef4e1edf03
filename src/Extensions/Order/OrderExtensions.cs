using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Enums;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Extensions.Order
{
	/// <summary>
	/// Правила заказа, на которых стоит автозакрытие
	/// </summary>
	public static class OrderExtensions
	{
		/// <summary>
		/// Marks live in the plug-in's memory only; the start pass marks again after a restart.
		/// </summary>
		private static readonly ConcurrentDictionary<Guid, bool> AutoClosingOrders = new ConcurrentDictionary<Guid, bool>();

		private static readonly ConcurrentDictionary<Guid, int> Attempts = new ConcurrentDictionary<Guid, int>();

		public static bool IsPaid(this IOrder order) => order.ProcessedPaymentsSum >= order.ResultSum;

		public static bool IsActive(this IOrder order) => order.Status != OrderStatus.Deleted;

		public static bool IsClosed(this IOrder order) => order.Status == OrderStatus.Closed;

		/// <summary>
		/// A missing order is neither active nor closed, nor marked.
		/// </summary>
		public static bool IsActive(this Guid orderId) => PluginContext.Operations.TryGetOrderById(orderId)?.IsActive() ?? false;

		public static bool IsClosed(this Guid orderId) => PluginContext.Operations.TryGetOrderById(orderId)?.IsClosed() ?? false;

		public static bool CheckAutoClosing(this Guid orderId) => PluginContext.Operations.TryGetOrderById(orderId)?.CheckAutoClosing() ?? false;

		public static void MarkAsAutoClosing(this IOrder order) => AutoClosingOrders[order.Id] = true;

		public static bool CheckAutoClosing(this IOrder order) => AutoClosingOrders.ContainsKey(order.Id);

		public static void IncreaseAttemptsCount(this IOrder order)
		{
			var count = Attempts.AddOrUpdate(order.Id, 1, (_, attempts) => attempts + 1);
			PluginContext.Logger.Info($"Заказ {order.Number}:{order.Id} - неудачных попыток автозакрытия: {count}");
		}

		/// <summary>
		/// All the order's kitchen orders, at least one, have reached Processed.
		/// </summary>
		public static bool IsFullCookingCompleted(this IDeliveryOrder order)
		{
			var states = KitchenStates(order);

			return states.Any() && states.All(state => state >= KitchenOrderStatus.Processed);
		}

		/// <summary>
		/// All the order's kitchen orders, at least one, have left the queue, and not all are done.
		/// </summary>
		public static bool IsFullCookingStarted(this IDeliveryOrder order)
		{
			var states = KitchenStates(order);

			return states.Any() && states.All(state => state != KitchenOrderStatus.Queued)
				&& !states.All(state => state >= KitchenOrderStatus.Processed);
		}

		private static List<int> KitchenStates(IOrder order) => PluginContext.Operations.GetKitchenOrders()
			.Where(kitchenOrder => kitchenOrder.BaseOrderId == order.Id)
			.Select(kitchenOrder => OrderChangeHandler.GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus))
			.ToList();
	}
}
