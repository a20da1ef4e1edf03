// Example host: does the front office's part for the plug-in. It loads the orders of <folder>/orders.json
// into the in-memory front office, creates the plug-in class found in the plug-in's assembly as the host
// does, applies each change at its second, and after <seconds> prints what became of the orders.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace FrontHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var folder = args[0];
			var seconds = args.Length > 1 ? int.Parse(args[1]) : 10;
			var input = JsonConvert.DeserializeObject<Input>(File.ReadAllText(Path.Combine(folder, "orders.json")));
			var office = new FrontOffice { ConfigsDirectory = folder, DataStorageDirectory = folder };
			office.Install();
			foreach (var data in input.Orders)
			{
				var order = data.Kind == "common" ? new Order() : new DeliveryOrder();
				order.Number = data.Number;
				order.OrderType = new OrderType
				{
					Name = data.OrderType,
					OrderServiceType = data.Kind == "pickup" ? OrderServiceTypes.DeliveryPickUp
						: data.Kind == "courier" ? OrderServiceTypes.DeliveryByCourier : OrderServiceTypes.Common,
				};
				data.ApplyTo(order);
				office.Add(order);
			}
			foreach (var data in input.KitchenOrders)
			{
				var kitchenOrder = new KitchenOrder { Id = data.Id ?? Guid.NewGuid(), Number = data.Number };
				data.ApplyTo(kitchenOrder, office);
				office.Add(kitchenOrder);
			}

			var start = DateTime.Now;
			var pluginType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Plugin.AutoClosing.App.dll")).GetTypes()
				.Single(type => typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract);
			using (var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType))
			{
				foreach (var change in input.Changes.OrderBy(c => c.Second))
				{
					Wait(start, change.Second);
					Console.WriteLine($"--- second {change.Second}");
					foreach (var data in change.Orders)
						office.Update(office.GetOrders(true).Single(o => o.Number == data.Number), data.ApplyTo);
					foreach (var data in change.KitchenOrders)
						office.Update(office.GetKitchenOrders().Single(k => k.Number == data.Number), k => data.ApplyTo(k, office));
				}
				Wait(start, seconds);
				Console.WriteLine("--- orders");
				foreach (Order order in office.GetOrders(true))
					Console.WriteLine($"Order {order.Number}: {order.Status}, delivery {(order as DeliveryOrder)?.DeliveryStatus.ToString() ?? "-"}, " +
						$"processed {order.ProcessedPaymentsSum} of {order.ResultSum}, external data [{string.Join(", ", order.ExternalData.Keys)}]");
			}
		}

		private static void Wait(DateTime start, int second)
		{
			var left = start.AddSeconds(second) - DateTime.Now;
			if (left > TimeSpan.Zero)
				Thread.Sleep(left);
		}
	}

	public class Input
	{
		public OrderData[] Orders = { };
		public KitchenOrderData[] KitchenOrders = { };
		public Change[] Changes = { };
	}

	public class Change
	{
		public int Second;
		public OrderData[] Orders = { };
		public KitchenOrderData[] KitchenOrders = { };
	}

	/// <summary>
	/// An order's values; in a change, only those given are set.
	/// </summary>
	public class OrderData
	{
		public int Number;
		public string Kind = "common";
		public OrderStatus? Status;
		public DeliveryStatus? DeliveryStatus;
		public string Origin;
		public string OrderType;
		public decimal? Sum;
		public decimal? Paid;
		public PrintedItemStatus[] Items;
		public double? MinutesOpen;

		public void ApplyTo(Order order)
		{
			order.Status = Status ?? order.Status;
			if (order is DeliveryOrder deliveryOrder)
				deliveryOrder.DeliveryStatus = DeliveryStatus ?? deliveryOrder.DeliveryStatus;
			order.OriginName = Origin ?? order.OriginName;
			order.ResultSum = Sum ?? order.ResultSum;
			if (Paid.HasValue)
			{
				order.Payments.Clear();
				order.Payments.Add(new PaymentItem { Sum = Paid.Value });
			}
			if (Items != null)
			{
				order.Items.Clear();
				order.Items.AddRange(Items.Select(status => new OrderItem { Status = status }));
			}
			if (MinutesOpen.HasValue)
				order.OpenTime = DateTime.Now.AddMinutes(-MinutesOpen.Value);
		}
	}

	public class KitchenOrderData
	{
		public int Number;
		public Guid? Id;
		public int? Order;
		public KitchenOrderProcessingStatus? Status;
		public int? Items;

		public void ApplyTo(KitchenOrder kitchenOrder, FrontOffice office)
		{
			if (Order.HasValue)
				kitchenOrder.BaseOrderId = office.GetOrders(true).Single(o => o.Number == Order).Id;
			kitchenOrder.ProcessingStatus = Status ?? kitchenOrder.ProcessingStatus;
			if (Items.HasValue)
			{
				kitchenOrder.Items.Clear();
				kitchenOrder.Items.AddRange(Enumerable.Range(0, Items.Value).Select(_ => new KitchenOrderItem()));
			}
		}
	}
}
