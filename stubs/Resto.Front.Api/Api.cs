// Stand-in for the front office's plug-in API assembly (Resto.Front.Api). It holds only the types and
// members that the plug-in calls, written from its calls; FrontOffice.cs implements them in memory.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
	public interface IFrontPlugin : IDisposable
	{
	}

	/// <summary>
	/// The host sets these before it creates the plug-in.
	/// </summary>
	public static class PluginContext
	{
		public static IOperationService Operations { get; set; }
		public static INotificationService Notifications { get; set; }
		public static ILog Log { get; set; }
		public static IPluginIntegrationService Integration { get; set; }
	}

	public interface IOperationService
	{
		IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false);
		IOrder GetOrderById(Guid id);
		IOrder TryGetOrderById(Guid id);
		IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeExternalData = false);
		IKitchenOrder TryGetKitchenOrderById(Guid id);
		IOrder StornoOrder(IOrder order, ICredentials credentials);
		void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials);
		void DeleteOrder(IOrder order, ICredentials credentials);
		IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
		void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder order, IDictionary<string, ExternalDataItem> orderExternalData,
			IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> itemsExternalData);
		ICredentials GetDefaultCredentials();
		void PayOrder(IOrder order, bool isPaymentLocal, ICredentials credentials);
	}

	public interface INotificationService
	{
		IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
		IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
	}

	public interface IPluginIntegrationService
	{
		string GetDataStorageDirectoryPath();
		string GetConfigsDirectoryPath();
	}

	public interface ILog
	{
		void Info(string message);
		void InfoFormat(string format, params object[] args);
		void Warn(string message);
		void Error(string message);
		void Error(string message, Exception exception);
	}
}

namespace Resto.Front.Api.Extensions
{
	/// <summary>
	/// The front office runs these in its own edit sessions; here FrontOffice does the work.
	/// </summary>
	public static class OperationServiceExtensions
	{
		/// <summary>
		/// The credentials argument is ignored here, so the edit is never refused for lack of
		/// rights, as the front office can refuse it for the given credentials.
		/// </summary>
		public static void DeleteExternalPaymentItem(this IOperationService operations, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
			((FrontOffice)operations).DeletePaymentItem(paymentItem, order);

		/// <summary>
		/// The comment and writeoffOptions are ignored, so no removal reason or write-off is
		/// recorded; the front office removes printed items with that comment and removal type.
		/// </summary>
		public static void DeletePrintedOrderItems(this IOperationService operations, string comment, WriteoffOptions writeoffOptions, IOrder order,
			IReadOnlyList<IOrderRootItem> orderItems, ICredentials credentials) =>
			((FrontOffice)operations).DeleteItems(order, orderItems);

		public static void AddOrderExternalData(this IOperationService operations, string key, ExternalDataItem externalDataItem, IOrder order, ICredentials credentials) =>
			((FrontOffice)operations).AddExternalData(key, externalDataItem, order);
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public enum OrderStatus { New, Bill, Closed, Deleted }

	public enum PaymentStatus { New, Processed, Declined, Deleted }

	public enum PrintedItemStatus { NotPrinted, Printed }

	public enum WriteoffType { None }

	public interface IOrder
	{
		Guid Id { get; }
		int Number { get; }
		OrderStatus Status { get; }
		decimal ResultSum { get; }
		decimal ProcessedPaymentsSum { get; }
		IOrderType OrderType { get; }
		string OriginName { get; }
		DateTime OpenTime { get; }
		IReadOnlyList<IOrderRootItem> Items { get; }
		IReadOnlyList<IPaymentItem> Payments { get; }
	}

	public interface IDeliveryOrder : IOrder
	{
		DeliveryStatus DeliveryStatus { get; }
	}

	public interface IOrderRootItem
	{
		PrintedItemStatus Status { get; }
	}

	public interface IRemovalType
	{
		WriteoffType WriteoffType { get; }
	}

	public class WriteoffOptions
	{
		private WriteoffOptions(IRemovalType removalType) => RemovalType = removalType;

		public IRemovalType RemovalType { get; }

		public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
	}
}

namespace Resto.Front.Api.Data.Brd
{
	public enum DeliveryStatus { Pending, Sended, Delivered }
}

namespace Resto.Front.Api.Data.Kitchen
{
	public enum KitchenOrderProcessingStatus { Idle, Processing1, Processing4, Processed, Served }

	public interface IKitchenOrder
	{
		Guid Id { get; }
		int Number { get; }
		Guid BaseOrderId { get; }
		KitchenOrderProcessingStatus ProcessingStatus { get; }
		IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
	}

	public interface IKitchenOrderCookingItem
	{
	}
}

namespace Resto.Front.Api.Data.Common
{
	public enum EntityEventType { Created, Updated }

	public struct EntityChangedEventArgs<T>
	{
		public EntityChangedEventArgs(T entity, EntityEventType eventType)
		{
			Entity = entity;
			EventType = eventType;
		}

		public T Entity { get; }
		public EntityEventType EventType { get; }
	}

	public class ExternalDataItem
	{
		public ExternalDataItem(string value, bool isPublic)
		{
			Value = value;
			IsPublic = isPublic;
		}

		public string Value { get; }
		public bool IsPublic { get; }
	}
}

namespace Resto.Front.Api.Data.Organization
{
	public enum OrderServiceTypes { Common, DeliveryPickUp, DeliveryByCourier }

	public interface IOrderType
	{
		string Name { get; }
		OrderServiceTypes OrderServiceType { get; }
	}
}

namespace Resto.Front.Api.Data.Payments
{
	public interface IPaymentItem
	{
		Guid Id { get; }
		PaymentStatus Status { get; }
		decimal Sum { get; }
		IPaymentType Type { get; }
		bool IsExternal { get; }
		bool IsProcessedExternally { get; }
	}

	public interface IPaymentType
	{
		string Name { get; }
	}
}

namespace Resto.Front.Api.Data.Security
{
	public interface ICredentials
	{
	}
}
