using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Models.Config
{
	/// <summary>
	/// Настройки плагина
	/// </summary>
	public interface IPluginConfig
	{
		ClosedTypes ClosedTypes { get; }

		/// <summary>
		/// Sections of the rules, each a V1 or a V2 by its VersionType
		/// </summary>
		List<ConfigVersion> Versions { get; }
	}

	public class ClosedTypes
	{
		public ClosedType ClosedType { get; set; }
	}

	/// <summary>
	/// Режим закрытия: по статусу доставки (правила V1) или по статусу заказа (правила V2)
	/// </summary>
	public enum ClosedType
	{
		DeliveryStatus,
		OrderStatus,
	}

	public static class ClosedTypeExtensions
	{
		public static bool UseOrderStatus(this ClosedType closedType) => closedType == ClosedType.OrderStatus;
	}

	public class ConfigVersion
	{
		public string VersionType { get; set; }
	}
}
