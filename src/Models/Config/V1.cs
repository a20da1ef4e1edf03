namespace Plugin.AutoClosing.App.Models.Config
{
	/// <summary>
	/// Правила закрытия по статусу доставки
	/// </summary>
	public class V1 : ConfigVersion
	{
		public DeliveryStatusCloseRule DeliveryStatusCloseRule { get; set; }

		public SelfDeliveryStatusCloseRule SelfDeliveryStatusCloseRule { get; set; }
	}

	/// <summary>
	/// Доставка курьером: закрывать в пути и/или доставленные
	/// </summary>
	public class DeliveryStatusCloseRule
	{
		public bool IsActive { get; set; }

		public bool IsClosingOnWayStatus { get; set; }

		public bool IsClosingDeliveredStatus { get; set; }
	}

	/// <summary>
	/// Самовывоз: закрывать в готовке и/или приготовленные
	/// </summary>
	public class SelfDeliveryStatusCloseRule
	{
		public bool IsActive { get; set; }

		public bool IsClosingCookingStatus { get; set; }

		public bool IsClosingCookedStatus { get; set; }
	}
}
