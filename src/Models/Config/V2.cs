using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Models.Config
{
	/// <summary>
	/// Правила закрытия по статусу заказа, по источникам заказа
	/// </summary>
	public class V2 : ConfigVersion
	{
		/// <summary>
		/// Опрашивать хранилище кухонных заказов вместо уведомлений и закрывать по Clear
		/// </summary>
		public bool CloseOnClear { get; set; }

		public List<OrderSource> OrderSources { get; set; }
	}

	/// <summary>
	/// Правила для заказов одного источника. Пустое имя - заказы без источника.
	/// </summary>
	public class OrderSource
	{
		public string Name { get; set; }

		public OrderCloseRule CloseCommonOrders { get; set; }

		public OrderCloseRule CloseDeliveryByCourierOrders { get; set; }

		public OrderCloseRule CloseDeliveryPickUpOrders { get; set; }

		public StorageLimitCloseRule CloseStorageLimitOrders { get; set; }
	}

	public class OrderCloseRule
	{
		public bool IsActive { get; set; }

		/// <summary>
		/// Сравнивать статусы кухонных заказов (ClosureOrderState - число 0–4)
		/// </summary>
		public bool IsUseBalancerStatuses { get; set; }

		/// <summary>
		/// Статус, с которого заказ закрывается: имя статуса или число 0–4
		/// </summary>
		public string ClosureOrderState { get; set; }
	}

	public class StorageLimitCloseRule
	{
		public bool IsActive { get; set; }

		/// <summary>
		/// Минуты с открытия заказа
		/// </summary>
		public int StorageLimit { get; set; }

		/// <summary>
		/// Типы заказов через запятую
		/// </summary>
		public string OrderTypes { get; set; }
	}
}
