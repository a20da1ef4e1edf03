/*
 * Checks the plug-in's helpers for kitchen-status levels and enum parsing, its filtering of orders
 * by source, and loading of the settings file shipped beside the tests.
 */
using System;
using System.Linq;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.AutoClosing.App.Tests
{
	public class RuleTests
	{
		[Fact]
		public void KitchenStatusesMapOntoTheZeroToFourScale()
		{
			var statuses = new[]
			{
				KitchenOrderProcessingStatus.Idle, KitchenOrderProcessingStatus.Processing1, KitchenOrderProcessingStatus.Processing4,
				KitchenOrderProcessingStatus.Processed, KitchenOrderProcessingStatus.Served,
			};

			// Worked mapping: Idle 0, Processing1 1, Processing4 2, Processed 3, Served 4, so
			// Processing4 sits one below Processed.
			Assert.Equal(new[] { 0, 1, 2, 3, 4 }, statuses.Select(OrderChangeHandler.GetStatusForKitchenOrder));
		}

		[Fact]
		public void ParseToEnumGivesNullForTextThatNamesNoMember()
		{
			Assert.Equal(DeliveryStatus.Delivered, EnumExtensions.ParseToEnum<DeliveryStatus>("Delivered"));
			// Only exact member names parse. "OnTheWay" names no member, and the numeric text "1"
			// also gives null rather than a member.
			Assert.Null(EnumExtensions.ParseToEnum<DeliveryStatus>("OnTheWay"));
			Assert.Null(EnumExtensions.ParseToEnum<DeliveryStatus>("1"));
		}

		[Fact]
		public void OrderFromSourceMissingInSettingsIsLeftAlone()
		{
			var office = new FrontOffice();
			// Host.V2 defines only a source with an empty name. An order whose OriginName is
			// "Сайт" matches no source and stays unmarked, though it is paid and in Bill.
			var order = Host.Paid(new Order { Status = OrderStatus.Bill, OriginName = "Сайт" });
			office.Add(order);

			Host.Start(office, Host.V2("CloseCommonOrders", "Bill")).Dispose();

			Assert.False(order.CheckAutoClosing());
		}

		[Fact]
		public void ShippedSettingsReadEachSectionAsItsVersionType()
		{
			// Load reads config.json from the test output folder. The shipped file selects
			// order-status closing and holds a V1 section followed by a V2 section.
			new FrontOffice { ConfigsDirectory = AppContext.BaseDirectory }.Install();

			var config = PluginConfig.Load();

			Assert.True(config.ClosedTypes.ClosedType.UseOrderStatus());
			Assert.Collection(config.Versions, v => Assert.IsType<V1>(v), v => Assert.IsType<V2>(v));
		}
	}
}
