/*
 * Drives the plug-in end to end. Each test puts orders and kitchen orders into an in-memory front
 * office, starts the plug-in through Host with generated settings, and changes statuses through
 * the office. It then checks whether orders end up marked for auto-closing, closed or deleted.
 * Some checks run after disposal, to see what was marked at start-up. Settings live in the static
 * PluginContext and all runs share one data file, and parallel test runs are off for the assembly.
 */
using System;
using System.IO;
using System.Threading;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

namespace Plugin.AutoClosing.App.Tests
{
	public class JobTests
	{
		/// <summary>
		/// xUnit builds a new class instance for each test, so every test starts with its own empty
		/// office.
		/// </summary>
		private readonly FrontOffice office = new FrontOffice();

		[Fact]
		public void StartReadsSettingsAndNothingIsHandledAfterDispose()
		{
			var order = Host.Paid(new Order());
			office.Add(order);
			// Started and disposed at once. The settings stay readable from PluginContext, yet the
			// later switch to Bill, which matches the active rule, leaves the order unmarked.
			Host.Start(office, Host.V2("CloseCommonOrders", "Bill")).Dispose();
			Assert.True(PluginContext.PluginConfig.ClosedTypes.ClosedType.UseOrderStatus());

			office.Update(order, o => o.Status = OrderStatus.Bill);

			Assert.False(order.CheckAutoClosing());
		}

		[Fact]
		public void PaidOrderIsMarkedAndClosedUnpaidStaysOpen()
		{
			var paid = Host.Paid(new Order());
			// This order is already in Bill at start-up but has 0 paid against a sum of 100. It
			// stays unmarked, so a matching status alone does not mark an order.
			var unpaid = Host.Paid(new Order { Status = OrderStatus.Bill }, paid: 0);
			office.Add(paid);
			office.Add(unpaid);
			using (Host.Start(office, Host.V2("CloseCommonOrders", "Bill")))
			{
				Assert.False(unpaid.CheckAutoClosing());
				office.Update(paid, o => o.Status = OrderStatus.Bill);
				Assert.True(paid.CheckAutoClosing());

				// Runs one pass of the close worker directly. Afterwards only the marked order is
				// closed, and the unpaid one keeps Bill.
				new DeliveryCloseWorker(false).Elapsed();
			}

			Assert.Equal(OrderStatus.Closed, paid.Status);
			Assert.Equal(OrderStatus.Bill, unpaid.Status);
		}

		[Fact]
		public void OrderAndKitchenChangesMarkByBalancerStatuses()
		{
			var cooking = Host.Paid(new Order());
			var kitchenOrder = new KitchenOrder { BaseOrderId = cooking.Id, ProcessingStatus = KitchenOrderProcessingStatus.Processing1 };
			office.Add(cooking);
			office.Add(kitchenOrder);
			// With balancer statuses on, "3" is a level on the 0–4 kitchen scale. Processing1 maps
			// to 1 and does not mark, while Processed maps to 3 and marks.
			using (Host.Start(office, Host.V2("CloseCommonOrders", "3", balancer: true)))
			{
				Assert.False(cooking.CheckAutoClosing());
				office.Update(kitchenOrder, k => k.ProcessingStatus = KitchenOrderProcessingStatus.Processed);
				Assert.True(cooking.CheckAutoClosing());

				var cooked = Host.Paid(new Order());
				// The kitchen order is already Served (4) and is added before its base order, so
				// the mark must happen when the order itself arrives.
				office.Add(new KitchenOrder { BaseOrderId = cooked.Id, ProcessingStatus = KitchenOrderProcessingStatus.Served });
				office.Add(cooked);
				Assert.True(cooked.CheckAutoClosing());
			}
		}

		[Fact]
		public void CourierOrdersAreMarkedByDeliveryStatus()
		{
			var order = Courier();
			office.Add(order);
			using (Host.Start(office, Host.V2("CloseDeliveryByCourierOrders", "Delivered")))
			{
				Assert.False(order.CheckAutoClosing());
				office.Update(order, o => ((DeliveryOrder)o).DeliveryStatus = DeliveryStatus.Delivered);
				Assert.True(order.CheckAutoClosing());
			}

			var onTheWay = Courier();
			office.Add(onTheWay);
			// This order still has Sended when the plug-in starts, and the V1 IsClosingOnWayStatus
			// flag marks it during start-up.
			Host.Start(office, Host.V1("DeliveryStatusCloseRule", "IsClosingOnWayStatus")).Dispose();
			Assert.True(onTheWay.CheckAutoClosing());
		}

		private static DeliveryOrder Courier() => Host.Paid(new DeliveryOrder
		{
			DeliveryStatus = DeliveryStatus.Sended,
			OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryByCourier },
		});

		/// <summary>
		/// Each pickup order has a kitchen order at Processed. The V2 states New and
		/// CookingCompleted mark it and CookingStarted does not. The V1 cooked flag marks it too.
		/// </summary>
		[Theory]
		[InlineData("V2", "New", true)]
		[InlineData("V2", "CookingCompleted", true)]
		[InlineData("V2", "CookingStarted", false)]
		[InlineData("V1", "IsClosingCookedStatus", true)]
		public void PickupOrdersAreMarkedByPickupState(string version, string state, bool marked)
		{
			var order = Host.Paid(new DeliveryOrder { OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryPickUp } });
			office.Add(order);
			office.Add(new KitchenOrder { BaseOrderId = order.Id, ProcessingStatus = KitchenOrderProcessingStatus.Processed });

			Host.Start(office, version == "V1" ? Host.V1("SelfDeliveryStatusCloseRule", state) : Host.V2("CloseDeliveryPickUpOrders", state)).Dispose();

			Assert.Equal(marked, order.CheckAutoClosing());
		}

		[Fact]
		public void CloseOnClearPollingResolvesStoredKitchenOrderAndMarksItsOrder()
		{
			// "4" with balancer means Served. The stored kitchen order stays at Processing1 (1) in
			// test code, so the mark can come only from the plug-in acting on the entry Host
			// stored with Clear set.
			using (Host.Start(office, Host.V2("CloseCommonOrders", "4", balancer: true, closeOnClear: true)))
			{
				var order = Host.Paid(new Order());
				office.Add(new KitchenOrder { Id = Host.StoredKitchenOrderId, BaseOrderId = order.Id, ProcessingStatus = KitchenOrderProcessingStatus.Processing1 });
				office.Add(order);
				Assert.False(order.CheckAutoClosing());

				// The mark appears asynchronously, hence the wait of up to 10 seconds.
				Assert.True(SpinWait.SpinUntil(() => order.CheckAutoClosing(), TimeSpan.FromSeconds(10)));
				Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Host.DataFile).Contains(order.Id.ToString()), TimeSpan.FromSeconds(5)));
			}
		}

		[Fact]
		public void StorageLimitDeletesOverdueUnprintedOrder()
		{
			// Host.V2 sets a storage limit of 30 minutes for the "Доставка" type. An order open 60
			// minutes is overdue, and one open 10 minutes is not.
			var overdue = Host.Paid(new Order { OrderType = new OrderType { Name = "Доставка" }, OpenTime = DateTime.Now.AddMinutes(-60), Items = { new OrderItem() } });
			var recent = Host.Paid(new Order { OrderType = new OrderType { Name = "Доставка" }, OpenTime = DateTime.Now.AddMinutes(-10), Items = { new OrderItem() } });
			office.Add(overdue);
			office.Add(recent);
			using (Host.Start(office, Host.V2("CloseStorageLimitOrders", "")))
			using (var worker = new StorageLimitCloseWorker())
			{
				worker.Elapsed();
			}

			// The overdue order is deleted, its payments drop to 0, and it gets the CancelledLimit
			// key. The recent one keeps New and its 100.
			Assert.Equal(OrderStatus.Deleted, overdue.Status);
			Assert.Equal(0, overdue.ProcessedPaymentsSum);
			Assert.Contains("Resto.Front.Api.OrderClosingPlugin.CancelledLimit", overdue.ExternalData.Keys);
			Assert.Equal(OrderStatus.New, recent.Status);
			Assert.Equal(100, recent.ProcessedPaymentsSum);

			// Order-status settings without a V2 section hold no storage limits: the plug-in still starts.
			Host.Start(office, Host.V1("DeliveryStatusCloseRule", "IsClosingDeliveredStatus", "OrderStatus")).Dispose();
		}
	}
}
