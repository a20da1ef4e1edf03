using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.AutoClosing.App
{
	/// <summary>
	/// Сервисы фронта и настройки плагина
	/// </summary>
	public static class PluginContext
	{
		public static IOperationService Operations => Resto.Front.Api.PluginContext.Operations;

		public static INotificationService Notifications => Resto.Front.Api.PluginContext.Notifications;

		public static IPluginIntegrationService Integration => Resto.Front.Api.PluginContext.Integration;

		public static ILog Logger => Resto.Front.Api.PluginContext.Log;

		/// <summary>
		/// Учетные данные, которые фронт связал с плагином
		/// </summary>
		public static ICredentials Credentials => Operations.GetDefaultCredentials();

		/// <summary>
		/// Настройки, прочитанные при старте плагина
		/// </summary>
		public static IPluginConfig PluginConfig { get; set; }
	}
}
