/*
 * Creates both close workers and pushes them onto the subscriptions stack as one
 * CompositeDisposable, disposed together.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin.AutoClosing.App.Workers
{
	public static class Workers
	{
		public static void Initialize(Stack<IDisposable> subscriptions)
		{
			subscriptions.Push(new CompositeDisposable
			{
				new DeliveryCloseWorker(true),
				new StorageLimitCloseWorker(),
			});
		}
	}
}
