using System;

namespace Plugin.AutoClosing.App.Models
{
	/// <summary>
	/// Запись о кухонном заказе в externalData.json
	/// </summary>
	public class KitchenOrderData
	{
		public Guid KitchenOrderId { get; set; }

		/// <summary>
		/// Null until resolved from the kitchen order; Guid.Empty when it could not be.
		/// </summary>
		public Guid? BaseOrderId { get; set; }

		/// <summary>
		/// Состояние на шкале 0–4 из OrderChangeHandler.GetStatusForKitchenOrder
		/// </summary>
		public int State { get; set; }

		public bool Clear { get; set; }

		public bool Deleted { get; set; }

		public DateTime? LastUpdated { get; set; }
	}
}
