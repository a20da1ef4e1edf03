/*
 * A worker ticking every minute that deletes orders exceeding a configured storage time for their
 * order source and order type. The constructor builds the constraints from the V2 configuration
 * and starts the timer only when order-status closing is used and at least one constraint exists.
 * On each tick, candidate orders pass through a fixed chain: storno if closed, payment reversal,
 * CancelledLimit marks on the kitchen order and the order, deletion of printed items, then
 * DeleteOrder. Each step returns the re-read order, or null to stop the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace Plugin.AutoClosing.App.Workers
{
	public class StorageLimitCloseWorker : BaseWorker
	{
		private readonly V2 pluginV2;
		private const int MAX_STORAGE_LIMIT_MINUTES = 3 * 24 * 60; // 4320 - 3 days

		private readonly List<StorageLimitConstraint> constraints = new List<StorageLimitConstraint>();

		private readonly CancelledLimitCloseExternalData cancelledLimitExternalData = new CancelledLimitCloseExternalData();

		public StorageLimitCloseWorker() : base("StorageLimitCloseWorker", TimeSpan.FromMinutes(1))
		{
			var config = PluginContext.PluginConfig;

			if (config.ClosedTypes.ClosedType.UseOrderStatus())
			{
				//Load Constraints from Config
				pluginV2 = config.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;

				// Inactive sources and limits of zero or less are skipped. Example: source "App"
				// with OrderTypes "Delivery, Pickup" and StorageLimit 30 yields (App, Delivery,
				// 30) and (App, Pickup, 30).
				constraints = pluginV2?.OrderSources
					?.Where(x => (x.CloseStorageLimitOrders?.IsActive ?? false)
						&& x.CloseStorageLimitOrders.StorageLimit > 0)
					.SelectMany(os => os.CloseStorageLimitOrders.OrderTypes.Split(',').Select(x => x.Trim()).ToList()
						.Select(ot => new StorageLimitConstraint(os.Name, ot, os.CloseStorageLimitOrders.StorageLimit)))
					.ToList() ?? new List<StorageLimitConstraint>();

				//Start Worker
				if (constraints.Any())
				{
					Start();
				}
			}
		}

		public override void Elapsed()
		{
			try
			{
				// Kitchen orders are read once per tick and matched to orders by BaseOrderId.
				var kitchenOrders = PluginContext.Operations.GetKitchenOrders().ToList();
				var now = DateTime.Now;
				var credentials = PluginContext.Credentials;

				PluginContext.Operations.GetOrders()
					.Where(o => o.Status != OrderStatus.Deleted)
					.Select(o => new
					{
						Order = o,
						Constraint = SelectConstraintForOrder(o),
						KitchenOrder = kitchenOrders.FirstOrDefault(ko => ko.BaseOrderId == o.Id),
					})
					.Where(o => o.Constraint != null && o.Order != null)
					.Where(oc =>
					{
						var diffMinutes = (now - oc.Order.OpenTime).TotalMinutes;

						// The order must be older than its limit but younger than the limit plus
						// three days. Example: limit 60 and an order opened 90 minutes ago gives
						// 60 < 90 < 4380, a candidate; one opened 5000 minutes ago is left alone.
						if (diffMinutes > oc.Constraint.StorageLimit
							&& diffMinutes < MAX_STORAGE_LIMIT_MINUTES + oc.Constraint.StorageLimit)
						{
							// Delete paid orders whose items are all unprinted
							if (oc.Order.Status == OrderStatus.New
							    && oc.Order.ProcessedPaymentsSum > 0
							    && oc.Order.Items?.Any() == true
							    && oc.Order.Items.All(i => i.Status < PrintedItemStatus.Printed))
							{
								PluginContext.Logger.Info(
									$"Order '{oc.Order.Id}' will be deleted because items was not printed");

								return true;
							}

							//Non-cooking KitchenOrder
							if (oc.Order.Status != OrderStatus.Closed && oc.KitchenOrder != null &&
							    OrderChangeHandler.GetStatusForKitchenOrder(oc.KitchenOrder.ProcessingStatus) == KitchenOrderStatus.Queued)
							{
								PluginContext.Logger.Info(
									$"Order '{oc.Order.Id}' will be deleted because has state 'QUEUED'");

								return true;
							}
						}

						return false;
					})
					.ToList()
					.ForEach(oc =>
					{
						// ToList above collects every match before any deletion begins.
						DeleteOrderWithCancelledLimitMark(oc.Order, oc.KitchenOrder, credentials);
					});
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Error("Error on delete orders by storage limit setting", ex);
			}
		}

		/// <summary>
		/// Each helper logs its own failure and returns null, which ends the chain here; the
		/// external-data steps only warn and always return the order, so they never stop it.
		/// </summary>
		private void DeleteOrderWithCancelledLimitMark(
			IOrder order,
			IKitchenOrder kitchenOrder,
			ICredentials credentials)
		{
			try
			{
				order = StornoOrder(order, credentials);
				if (order == null)
				{
					return;
				}

				order = ReturnPayments(order, credentials);
				if (order == null)
				{
					return;
				}

				order = AddExternalDataToKitchenOrder(order, kitchenOrder);
				if (order == null)
				{
					return;
				}

				order = AddExternalDataToOrder(order);
				if (order == null)
				{
					return;
				}

				order = DeletePrintedOrderItems(order, credentials);
				if (order == null)
				{
					return;
				}

				PluginContext.Operations.DeleteOrder(order, credentials);

				// The order is re-read after deletion to report whether its status actually became
				// Deleted.
				order = PluginContext.Operations.GetOrderById(order.Id);

				if (order.Status == OrderStatus.Deleted)
				{
					PluginContext.Logger.Info($"Заказ '{order.Number}' удален со статусом: \"Блюда не отпечатаны\"");
				}
				else
				{
					PluginContext.Logger.Info(
						$"Order '{order.Id}' deleted successfully but status didn't change (Status: {order.Status})");
				}
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Error($"Error on delete order '{order.Id}' ({order.Number}) by CancelledLimit", ex);
			}
		}

		/// <summary>
		/// Names are trimmed and compared with case-sensitive ==. An order with an origin matches
		/// only a constraint with the same source and type; an order without one matches only a
		/// constraint whose source is blank.
		/// </summary>
		private StorageLimitConstraint SelectConstraintForOrder(IOrder order)
		{
			if (order == null)
			{
				return null;
			}

			var sourceName = order.OriginName?.Trim();
			var orderType = order.OrderType?.Name?.Trim();
			if (!string.IsNullOrWhiteSpace(sourceName))
			{
				return constraints.FirstOrDefault(c => c.OrderSource == sourceName && c.OrderType == orderType);
			}

			return constraints.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.OrderSource) && c.OrderType == orderType);
		}

		private IOrder StornoOrder(IOrder order, ICredentials credentials)
		{
			try
			{
				// Only closed orders are stornoed; any other status passes through unchanged.
				if (order.Status == OrderStatus.Closed)
				{
					order = PluginContext.Operations.StornoOrder(order, credentials);
				}
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Error($"Error on storno order '{order.Id}' by CancelledLimit", ex);

				return null;
			}

			return order;
		}

		private IOrder ReturnPayments(IOrder order, ICredentials credentials)
		{
			// Works on a snapshot of payments that are neither deleted nor declined. Externally
			// processed external payments are deleted; all others are unprocessed. Each call gets
			// a freshly read order, and the first failure abandons the remaining payments.
			foreach (var paymentItem in order.Payments.Where(p => p.Status != PaymentStatus.Deleted
				&& p.Status != PaymentStatus.Declined).ToList())
			{
				try
				{
					if (paymentItem.IsExternal && paymentItem.IsProcessedExternally)
					{
						PluginContext.Operations.DeleteExternalPaymentItem(
							paymentItem,
							PluginContext.Operations.GetOrderById(order.Id),
							credentials);
					}
					else
					{
						PluginContext.Operations.UnprocessPayment(
							PluginContext.Operations.GetOrderById(order.Id),
							paymentItem,
							credentials);
					}
				}
				catch (Exception ex)
				{
					PluginContext.Logger.Error($"Error on unprocess payment item '{paymentItem.Id}' (Name: {paymentItem.Type?.Name}, Sum: {paymentItem.Sum}, Status: {paymentItem.Status}) for order '{order.Id}'", ex);

					return null;
				}
			}

			return PluginContext.Operations.GetOrderById(order.Id);
		}

		/// <summary>
		/// Key and value written as external data onto the order, its kitchen order and every
		/// kitchen item.
		/// </summary>
		private class CancelledLimitCloseExternalData
		{
			public readonly string Key = "Resto.Front.Api.OrderClosingPlugin.CancelledLimit";
			public readonly ExternalDataItem Data = new ExternalDataItem("true", true);
		}

		private IOrder AddExternalDataToKitchenOrder(
			IOrder order,
			IKitchenOrder kitchenOrder)
		{

			// Without a kitchen order nothing is marked, but the re-read order is still returned.
			if (kitchenOrder != null)
			{
				try
				{
					// The same key and value are applied to the kitchen order and, through a
					// per-item dictionary, to each of its cooking items in one combined call.
					var kitchenOrderExternalData = new Dictionary<string, ExternalDataItem>
					{
						{cancelledLimitExternalData.Key, cancelledLimitExternalData.Data}
					};
					var kitchenOrderItemExternalData = new Dictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>>();
					foreach (var item in kitchenOrder.Items.ToList())
					{
						var itemExternalData = new Dictionary<string, ExternalDataItem>
						{
							{cancelledLimitExternalData.Key, cancelledLimitExternalData.Data}
						};
						kitchenOrderItemExternalData.Add(item, itemExternalData);
					}
					PluginContext.Operations.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(kitchenOrder, kitchenOrderExternalData, kitchenOrderItemExternalData);
				}
				catch (Exception ex)
				{
					PluginContext.Logger.Warn($"Error on add kitchen order and items external data '{kitchenOrder.Id}' for order '{order.Id}'. {ex.Message}");
				}
			}
			return PluginContext.Operations.GetOrderById(order.Id);
		}

		private IOrder AddExternalDataToOrder(
			IOrder order)
		{
			try
			{
				PluginContext.Operations.AddOrderExternalData(cancelledLimitExternalData.Key, cancelledLimitExternalData.Data, order, PluginContext.Credentials);
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Warn($"Error on add external data to order '{order.Id}'. {ex.Message}");
			}
			return PluginContext.Operations.GetOrderById(order.Id);
		}

		private IOrder DeletePrintedOrderItems(
			IOrder order,
			ICredentials credentials)
		{
			// Items with status above NotPrinted are deleted using the first active removal type
			// with WriteoffType.None; if there is none, First throws, the catch logs it and the
			// chain stops.
			var orderItems = order.Items.Where(i => i.Status > PrintedItemStatus.NotPrinted).ToList();
			if (orderItems.Count > 0)
			{
				try
				{
					PluginContext.Operations.DeletePrintedOrderItems(
						"Resto.Front.Api.OrderClosingPlugin.CancelledByLimit",
						WriteoffOptions.WithoutWriteoff(PluginContext.Operations.GetActiveRemovalTypes().First(rt => rt.WriteoffType == WriteoffType.None)),
						order,
						orderItems,
						credentials);
				}
				catch (Exception e)
				{
					PluginContext.Logger.Error($"Error on delete printed order items for order '{order.Id}'", e);
					return null;
				}
			}

			return PluginContext.Operations.GetOrderById(order.Id);
		}

		/// <summary>
		/// One source, order type and limit triple; the limit is in minutes, as the comparison in
		/// Elapsed shows.
		/// </summary>
		private class StorageLimitConstraint
		{
			public StorageLimitConstraint(string orderSource, string orderType, int storageLimit)
			{
				OrderSource = orderSource;
				OrderType = orderType;
				StorageLimit = storageLimit;
			}

			public string OrderSource { get; set; }

			public string OrderType { get; set; }

			public int StorageLimit { get; set; }
		}
	}
}
