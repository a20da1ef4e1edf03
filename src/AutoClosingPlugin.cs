using System;
using System.Collections.Generic;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;

namespace Plugin.AutoClosing.App
{
	/// <summary>
	/// Плагин автозакрытия заказов. Фронт создает его при загрузке сборки и освобождает при выходе.
	/// </summary>
	public class AutoClosingPlugin : IFrontPlugin
	{
		private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

		public AutoClosingPlugin()
		{
			PluginContext.PluginConfig = PluginConfig.Load();
			subscriptions.Push(new OrderChangeHandler());
			Workers.Workers.Initialize(subscriptions);
		}

		public void Dispose()
		{
			while (subscriptions.Count > 0)
			{
				subscriptions.Pop().Dispose();
			}
		}
	}
}
