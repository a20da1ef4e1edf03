// Stand-in for the front office itself (the host program), which can't run here. It keeps orders,
// kitchen orders and removal types in memory, does on them the operations the plug-in calls, raises
// OrderChanged / KitchenOrderChanged on every change and prints the log to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
	/// <summary>
	/// Every credentials argument in this class is ignored, so no operation is refused for lack of
	/// rights, unlike in the front office.
	/// </summary>
	public class FrontOffice : IOperationService, INotificationService, IPluginIntegrationService, ILog
	{
		private readonly object sync = new object();
		private readonly List<Order> orders = new List<Order>();
		private readonly List<KitchenOrder> kitchenOrders = new List<KitchenOrder>();
		private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
		private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
		private readonly ICredentials credentials = new Credentials();
		private readonly IRemovalType[] removalTypes = { new RemovalType() };

		public string ConfigsDirectory { get; set; }
		public string DataStorageDirectory { get; set; }

		public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
		public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;

		/// <summary>
		/// Binds the host's PluginContext to this front office, as the host does before it creates the plug-in.
		/// </summary>
		public void Install()
		{
			PluginContext.Operations = this;
			PluginContext.Notifications = this;
			PluginContext.Log = this;
			PluginContext.Integration = this;
		}

		public void Add(Order order) => Change(() => orders.Add(order), order, EntityEventType.Created);

		public void Add(KitchenOrder kitchenOrder) => Change(() => kitchenOrders.Add(kitchenOrder), kitchenOrder, EntityEventType.Created);

		public void Update(IOrder order, Action<Order> change)
		{
			var target = (Order)GetOrderById(order.Id);
			Change(() => change(target), target, EntityEventType.Updated);
		}

		public void Update(IKitchenOrder kitchenOrder, Action<KitchenOrder> change)
		{
			var target = (KitchenOrder)TryGetKitchenOrderById(kitchenOrder.Id);
			Change(() => change(target), target, EntityEventType.Updated);
		}

		/// <summary>
		/// Changes run one at a time, and each is announced before the next starts.
		/// </summary>
		private void Change(Action change, object entity, EntityEventType eventType)
		{
			lock (sync)
			{
				change();
				if (entity is KitchenOrder kitchenOrder)
					kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, eventType));
				else
					orderChanged.OnNext(new EntityChangedEventArgs<IOrder>((Order)entity, eventType));
			}
		}

		public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false)
		{
			lock (sync)
				return orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && !(excludeDeliveryOrders && o is IDeliveryOrder)).ToList();
		}

		public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new KeyNotFoundException($"Order {id} not found");

		public IOrder TryGetOrderById(Guid id)
		{
			lock (sync)
				return orders.FirstOrDefault(o => o.Id == id);
		}

		/// <summary>
		/// includeExternalData is ignored: each kitchen order comes back with its ExternalData
		/// whatever the argument, whereas the front office loads kitchen orders' external data only
		/// when it is true.
		/// </summary>
		public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeExternalData = false)
		{
			lock (sync)
				return kitchenOrders.ToList();
		}

		public IKitchenOrder TryGetKitchenOrderById(Guid id)
		{
			lock (sync)
				return kitchenOrders.FirstOrDefault(o => o.Id == id);
		}

		public IOrder StornoOrder(IOrder order, ICredentials credentials)
		{
			Update(order, o =>
			{
				if (o.Status != OrderStatus.Closed)
					throw new InvalidOperationException($"Order {o.Number} is not closed");
				o.Status = OrderStatus.New;
			});
			return GetOrderById(order.Id);
		}

		public void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials) =>
			Update(order, o => o.Payments.First(p => p.Id == paymentItem.Id).Status = PaymentStatus.New);

		public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
			Update(order, o => o.Payments.First(p => p.Id == paymentItem.Id).Status = PaymentStatus.Deleted);

		public void DeleteItems(IOrder order, IReadOnlyList<IOrderRootItem> items) =>
			Update(order, o => o.Items.RemoveAll(i => items.Contains(i)));

		public void DeleteOrder(IOrder order, ICredentials credentials) =>
			Update(order, o =>
			{
				if (o.Items.Any(i => i.Status == PrintedItemStatus.Printed))
					throw new InvalidOperationException($"Order {o.Number} has printed items");
				o.Status = OrderStatus.Deleted;
			});

		public void AddExternalData(string key, ExternalDataItem item, IOrder order) =>
			Update(order, o => o.ExternalData[key] = item);

		public void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder order, IDictionary<string, ExternalDataItem> orderExternalData,
			IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> itemsExternalData) =>
			Update(order, k =>
			{
				foreach (var data in orderExternalData)
					k.ExternalData[data.Key] = data.Value;
				foreach (var item in itemsExternalData)
					foreach (var data in item.Value)
						((KitchenOrderItem)item.Key).ExternalData[data.Key] = data.Value;
			});

		public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => removalTypes;

		public ICredentials GetDefaultCredentials() => credentials;

		/// <summary>
		/// isPaymentLocal is ignored, and no payment is processed here: the stub only checks that
		/// payments already Processed cover ResultSum and then sets Closed. The front office
		/// processes the order's added payments as it closes the order.
		/// </summary>
		public void PayOrder(IOrder order, bool isPaymentLocal, ICredentials credentials) =>
			Update(order, o =>
			{
				if (o.ProcessedPaymentsSum < o.ResultSum)
					throw new InvalidOperationException($"Order {o.Number}: processed payments {o.ProcessedPaymentsSum} don't cover {o.ResultSum}");
				o.Status = OrderStatus.Closed;
			});

		public string GetDataStorageDirectoryPath() => DataStorageDirectory;

		public string GetConfigsDirectoryPath() => ConfigsDirectory;

		public void Info(string message) => Console.WriteLine(message);

		public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

		public void Warn(string message) => Info("WARN " + message);

		public void Error(string message) => Info("ERROR " + message);

		public void Error(string message, Exception exception) => Error($"{message}: {exception}");

		private class Credentials : ICredentials
		{
		}

		private class RemovalType : IRemovalType
		{
			public WriteoffType WriteoffType => WriteoffType.None;
		}
	}

	public class Order : IOrder
	{
		public Guid Id { get; } = Guid.NewGuid();
		public int Number { get; set; }
		public OrderStatus Status { get; set; }
		public decimal ResultSum { get; set; }
		public decimal ProcessedPaymentsSum => Payments.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
		public IOrderType OrderType { get; set; }
		public string OriginName { get; set; }
		public DateTime OpenTime { get; set; } = DateTime.Now;
		public List<OrderItem> Items { get; } = new List<OrderItem>();
		public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
		public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();

		IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
		IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
	}

	public class DeliveryOrder : Order, IDeliveryOrder
	{
		public DeliveryStatus DeliveryStatus { get; set; }
	}

	public class OrderItem : IOrderRootItem
	{
		public PrintedItemStatus Status { get; set; }
	}

	public class OrderType : IOrderType
	{
		public string Name { get; set; }
		public OrderServiceTypes OrderServiceType { get; set; }
	}

	public class PaymentItem : IPaymentItem
	{
		public Guid Id { get; } = Guid.NewGuid();
		/// <summary>
		/// New payment items start as Processed here, so they count in ProcessedPaymentsSum at
		/// once; in the front office an added payment stays New until it is processed.
		/// </summary>
		public PaymentStatus Status { get; set; } = PaymentStatus.Processed;
		public decimal Sum { get; set; }
		public IPaymentType Type { get; set; }
		public bool IsExternal { get; set; }
		public bool IsProcessedExternally { get; set; }
	}

	public class KitchenOrder : IKitchenOrder
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public int Number { get; set; }
		public Guid BaseOrderId { get; set; }
		public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
		public List<KitchenOrderItem> Items { get; } = new List<KitchenOrderItem>();
		public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();

		IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items;
	}

	public class KitchenOrderItem : IKitchenOrderCookingItem
	{
		public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
	}
}
