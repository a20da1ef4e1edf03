using System;
using System.Linq;
using Plugin.AutoClosing.App.Extensions.Order;

namespace Plugin.AutoClosing.App.Workers
{
	/// <summary>
	/// Closes the orders that OrderChangeHandler marked for automatic closing once they are paid.
	/// </summary>
	public class DeliveryCloseWorker : BaseWorker
	{
		public DeliveryCloseWorker(bool start) : base("DeliveryCloseWorker", TimeSpan.FromSeconds(3))
		{
			if (start)
			{
				Start();
			}
		}

		public override void Elapsed()
		{
			try
			{
				PluginContext.Operations.GetOrders()
					.Where(o => o.CheckAutoClosing() && o.IsPaid() && o.IsActive() && !o.IsClosed())
					.ToList()
					.ForEach(order =>
					{
						// A failure on one order is counted on it and does not stop the others.
						try
						{
							PluginContext.Operations.PayOrder(order, true, PluginContext.Credentials);
							PluginContext.Logger.Info($"Заказ {order.Number}:{order.Id} закрыт автоматически. Сумма заказа {order.ResultSum}");
						}
						catch (Exception ex)
						{
							PluginContext.Logger.Error($"Error on close order '{order.Id}' ({order.Number})", ex);
							order.IncreaseAttemptsCount();
						}
					});
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Error("Error on close orders marked for auto closing", ex);
			}
		}
	}
}
