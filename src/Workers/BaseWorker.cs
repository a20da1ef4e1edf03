using System;
using System.Reactive.Linq;

namespace Plugin.AutoClosing.App.Workers
{
	/// <summary>
	/// Runs Elapsed every period once started, until disposed.
	/// </summary>
	public abstract class BaseWorker : IDisposable
	{
		private readonly string name;
		private readonly TimeSpan period;
		private IDisposable timer;

		protected BaseWorker(string name, TimeSpan period)
		{
			this.name = name;
			this.period = period;
		}

		/// <summary>
		/// The first tick comes one period after the start, and ticks never overlap.
		/// </summary>
		protected void Start()
		{
			timer = Observable.Interval(period).Subscribe(_ => Elapsed());
			PluginContext.Logger.Info($"{name} запущен с периодом {period}");
		}

		public abstract void Elapsed();

		public void Dispose()
		{
			timer?.Dispose();
		}
	}
}
