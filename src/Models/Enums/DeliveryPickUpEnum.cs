namespace Plugin.AutoClosing.App.Models.Enums
{
	/// <summary>
	/// Состояния заказа самовывоза, которые можно задать в ClosureOrderState
	/// </summary>
	public enum DeliveryPickUpEnum
	{
		New,
		CookingStarted,
		CookingCompleted,
	}

	/// <summary>
	/// Points of the 0–4 scale of OrderChangeHandler.GetStatusForKitchenOrder
	/// </summary>
	public static class KitchenOrderStatus
	{
		public const int Queued = 0;

		public const int Processed = 3;
	}
}
