/*
 * Decides when open, paid orders should be marked for automatic closing, and marks them with
 * MarkAsAutoClosing. At construction every order from GetOrders(true, false) is checked once.
 * Then, depending on the V2 config, either two timers poll the external kitchen data and all
 * kitchen orders, or the handler subscribes to order and kitchen order change notifications. Every
 * path that can mark an order ends in OrderHandle(IOrder, List<IKitchenOrder>), which splits
 * common, courier and pickup orders; each handler takes its rules from the order's source entry in
 * the V2 config or from the V1 rules. ProcessKitchenOrder judges one kitchen order against the
 * configured threshold, and disposing the handler ends the timers or subscriptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Collections.Generic;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Storage;

namespace Plugin.AutoClosing.App.Handlers
{
    /// <summary>
    /// Обработчик событий изменения заказов
    /// </summary>
    public class OrderChangeHandler : IDisposable
    {
        /// <summary>
        /// Holds either the two polling timers or the three notification subscriptions, never both;
        /// the constructor assigns it on each of its two exits, and Dispose(bool) releases it.
        /// </summary>
        private readonly IDisposable subscriptions;

        /// <summary>
        /// Флаг: проход таймера в процессе
        /// </summary>
        private int updateInProgress = 0;

        /// <summary>
        /// The initial scan runs before a mode is chosen, so orders that already meet the rules
        /// when the handler is created get marked without waiting for a change event or timer tick.
        /// </summary>
        public OrderChangeHandler()
        {
            foreach (var currentOrder in PluginContext.Operations.GetOrders(true, false))
            {
                // Each order is wrapped in a synthetic Updated event so it passes through the same
                // eligibility filter as a live OrderChanged notification.
                OrderHandle(new EntityChangedEventArgs<IOrder>(currentOrder, EntityEventType.Updated));
            }

            var pluginConfig = PluginContext.PluginConfig;

            // Polling is chosen only when the closing type uses order status and the entry whose
            // VersionType is "V2" has CloseOnClear set; a missing or non-V2 entry leaves
            // usePolling false and falls through to the notification subscriptions.
            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                var usePolling = pluginV2?.CloseOnClear ?? false;

                if (usePolling)
                {
                    var pollingDisposables = new System.Reactive.Disposables.CompositeDisposable();

                    // Both timers come from Observable.Interval, whose ticks arrive on a
                    // background scheduler and start one full period after subscribing: the
                    // external storage is read every 1.5 seconds and all kitchen orders are swept
                    // every 2 minutes.
                    pollingDisposables.Add(Observable.Interval(TimeSpan.FromMilliseconds(1500)).Subscribe(CheckExternalStorage));
                    pollingDisposables.Add(Observable.Interval(TimeSpan.FromMilliseconds(120000)).Subscribe(CheckKitchenOrder));

                    subscriptions = pollingDisposables;

                    // Returning here skips the notification subscriptions below, so in polling
                    // mode order and kitchen order change events are not handled at all.
                    return;
                }
            }
            
            var disposables = new System.Reactive.Disposables.CompositeDisposable();

            // Logs the details of each change to an active, unclosed order; this subscription only
            // writes to the log and marks nothing.
            disposables.Add(PluginContext.Notifications
                .OrderChanged
                .Where(item => item.Entity.IsActive())
                .Where(item => !item.Entity.IsClosed())
                .Select(item => item.Entity)
                .Subscribe(order =>
                {
                    PluginContext.Logger.InfoFormat("Заказ {0}:{1} был изменен.\n  Сумма заказа {2}. Cумма покрытая проведенными платежами {3}\n  Статус заказа: {4}\n  Статус доставки: {5}\n  Тип заказа: {6}\n  Источник заказа: {7}",
                        order.Number,
                        order.Id,
                        order.ResultSum,
                        order.ProcessedPaymentsSum,
                        order.Status.ToString(),
                        (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                        order.OrderType?.OrderServiceType.ToString(),
                        order.OriginName
                    );
                }));

            // Every OrderChanged event is passed on unfiltered, because OrderHandle(args) applies
            // its own eligibility test.
            disposables.Add(PluginContext.Notifications.OrderChanged.Subscribe(OrderHandle));

            // Kitchen order events are judged in KitchenOrderChanged against their base order.
            disposables.Add(
                PluginContext.Notifications.KitchenOrderChanged.Subscribe(KitchenOrderChanged));

            subscriptions = disposables;
        }

        /// <summary>
        /// Timer callback that walks the pending external kitchen data, fills in each entry's base
        /// order id, and hands paid, open orders to OrderHandle with the single kitchen order the
        /// entry refers to. The tick count argument is not used.
        /// </summary>
        private void CheckExternalStorage(long obj)
        {
            // updateInProgress goes from 0 to 1 only if no pass is running; it is shared with
            // CheckKitchenOrder, so at most one of the two timer passes runs at once and an
            // overlapping tick is dropped rather than queued.
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
                return;

            try
            {
                // ToList fixes the selection before the loop below changes BaseOrderId on the
                // entries, and the same list decides whether to save.
                var dataList = ExternalDataStorage.GetDataToRead().Where(x =>
                {
                    // Entries whose base order is not yet known are kept so the loop can resolve
                    // it through the kitchen order.
                    if (!x.BaseOrderId.HasValue)
                        return true;

                    // Guid.Empty is the value written below for kitchen orders whose base order
                    // could not be found, so such entries are dropped here.
                    if (x.BaseOrderId.Value == Guid.Empty)
                        return false;

                    //обработка закрытых прошлыми версиями
                    if (x.BaseOrderId.Value.IsClosed())
                        return false;

                    if (!x.BaseOrderId.Value.IsActive())
                        return false;

                    // Entries whose base order is already marked for auto closing are dropped.
                    return !x.BaseOrderId.Value.CheckAutoClosing();
                }).ToList();

                dataList.ForEach(kitchenExternalData =>
                {
                    IKitchenOrder currentKitchenOrder = null;

                    // Only entries without a base order id need the kitchen order fetched now; the
                    // fetched instance is reused by the null-coalescing lookup below instead of
                    // asking twice.
                    if (!kitchenExternalData.BaseOrderId.HasValue)
                    {
                        currentKitchenOrder =
                            PluginContext.Operations.TryGetKitchenOrderById(kitchenExternalData.KitchenOrderId);

                        kitchenExternalData.BaseOrderId = currentKitchenOrder?.BaseOrderId;
                    }

                    if (!kitchenExternalData.BaseOrderId.HasValue)
                    {
                        PluginContext.Logger.Warn($"Не найден базовый заказ кухонного заказа {kitchenExternalData.KitchenOrderId}");
                        // Storing Guid.Empty marks the entry as unresolved; the save after the
                        // loop persists it and the filter above excludes it.
                        kitchenExternalData.BaseOrderId = Guid.Empty;
                        return;
                    }
                    
                    var currentOrder =
                        PluginContext.Operations.TryGetOrderById(kitchenExternalData.BaseOrderId.Value);

                    // A null order skips the entry without changing it.
                    if (currentOrder == null)
                        return;

                    // These early returns screen out deleted, closed, unpaid and inactive orders
                    // before any kitchen order lookup.
                    if (currentOrder.Status == OrderStatus.Deleted || currentOrder.Status == OrderStatus.Closed)
                        return;

                    if (!currentOrder.IsPaid())
                        return;

                    if (!currentOrder.IsActive())
                        return;

                    if (currentOrder.IsClosed())
                        return;

                    // The kitchen order is fetched here only if the branch above did not already
                    // load it.
                    currentKitchenOrder = currentKitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(kitchenExternalData.KitchenOrderId);
                    
                    if (currentKitchenOrder == null)
                    {
                        PluginContext.Logger.Warn($"Не найден кухонный заказ для заказа {currentOrder.Number}:{currentOrder.Id.ToString()}");
                        // With no kitchen order to judge, the order is left unmarked for this pass
                        // and IncreaseAttemptsCount is called on it.
                        currentOrder.IncreaseAttemptsCount();
                        return;
                    }

                    // This is the final gate, the same test OrderHandle(args) uses, so only paid,
                    // active, unclosed, undeleted orders not yet marked for auto closing reach the
                    // dispatcher.
                    if (currentOrder.Status != OrderStatus.Deleted && 
                        currentOrder.IsPaid() && 
                        !currentOrder.CheckAutoClosing() && currentOrder.IsActive() && !currentOrder.IsClosed())
                    {
                        // For a common order using balancer statuses only this kitchen order is
                        // judged; delivery orders ignore the list and their handlers query kitchen
                        // orders themselves.
                        OrderHandle(currentOrder, new List<IKitchenOrder> { currentKitchenOrder });
                    }
                });

                // Saves only when something was read, which also persists any BaseOrderId resolved
                // or set to Guid.Empty above.
                if (dataList.Any())
                {
                    ExternalDataStorage.Save();
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole pass, skipping the remaining entries and the save
                // until the next tick.
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                // The flag is released in finally so a failed pass does not block all later ticks
                // of both timers.
                Interlocked.Exchange(ref updateInProgress, 0);
            }
        }

        /// <summary>
        /// Two-minute sweep that feeds every kitchen order from GetKitchenOrders(false) through
        /// KitchenOrderChanged as a synthetic Updated event, so in polling mode kitchen orders are
        /// still checked without change notifications.
        /// </summary>
        private void CheckKitchenOrder(long obj)
        {
            // Shares the updateInProgress guard with CheckExternalStorage; if that pass is
            // running, this sweep is skipped entirely until its next two-minute tick.
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
                return;

            try
            {
                PluginContext.Logger.Info("Start CheckKitchenOrder");
                
                //Примечание: поллинг всех кухонных заказов
                PluginContext.Operations.GetKitchenOrders(false).ToList()
                    .ForEach(x =>
                {
                    // KitchenOrderChanged catches its own exceptions, so one failing kitchen order
                    // does not stop the sweep.
                    KitchenOrderChanged(new EntityChangedEventArgs<IKitchenOrder>(x, EntityEventType.Updated));
                });
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                Interlocked.Exchange(ref updateInProgress, 0);
                
                // Logged in finally, so it also appears after a failed sweep; a skipped sweep
                // returns before the try and logs neither line.
                PluginContext.Logger.Info("Finish CheckKitchenOrder");
            }
        }
        
        /// <summary>
        /// Maps the balancer processing status to the ordinal that ProcessKitchenOrder compares
        /// with the configured threshold: Idle 0, Processing1 1, Processing4 2, Processed 3, Served
        /// 4. Any value not listed maps to 0, the same as Idle. Example: with a threshold of 3,
        /// Processed and Served pass and Processing4 does not.
        /// </summary>
        public static int GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.Idle:
                    return 0;

                case KitchenOrderProcessingStatus.Processing1:
                    return 1;

                case KitchenOrderProcessingStatus.Processing4:
                    return 2;

                case KitchenOrderProcessingStatus.Processed:
                    return 3;

                case KitchenOrderProcessingStatus.Served:
                    return 4;
                
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Обработчик событий изменения заказа
        /// </summary>
        private void OrderHandle(EntityChangedEventArgs<IOrder> args)
        {
            // Also used by the constructor's initial scan.
            try
            {
                var order = args.Entity;

                // Only orders that are not deleted, accepted by IsPaid, not yet marked for auto
                // closing, active and not closed go on; no kitchen orders are passed, so handlers
                // that use balancer statuses look them up by base order id.
                if (order.Status != OrderStatus.Deleted &&
                    order.IsPaid() && 
                    !order.CheckAutoClosing() && 
                    order.IsActive() &&
                    !order.IsClosed())
                {
                    OrderHandle(order);
                }
            }
            catch (Exception e)
            {
                // e.ToString() puts the exception type, message and stack trace into the log line.
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Обработчик событий изменения кухонного заказа
        /// </summary>
        /// <param name="args"></param>
        private void KitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                var kitchenOrder = args.Entity;
                //Примечание: отбор заказов закрытых прошлыми версиями
                if (kitchenOrder.BaseOrderId.IsClosed())
                    return;

                // These checks run on the base order id before the order is fetched, so kitchen
                // orders of closed, inactive or already marked orders are dropped early.
                if (!kitchenOrder.BaseOrderId.IsActive())
                    return;

                if (kitchenOrder.BaseOrderId.CheckAutoClosing())
                    return;

                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                // A kitchen order whose base order cannot be found is ignored.
                if (order == null)
                    return;

                if (order.Status != OrderStatus.Deleted && order.IsPaid() && !order.CheckAutoClosing() && order.IsActive() &&
                    !order.IsClosed())
                {
                    // Only this kitchen order is passed on; a common order using balancer statuses
                    // is then judged on it alone, while delivery orders ignore the list.
                    OrderHandle(order, new List<IKitchenOrder> {kitchenOrder });
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Обработчик событий изменения заказа
        /// </summary>
        /// <param name="order"></param>
        /// <param name="kitchenOrders"></param>
        private void OrderHandle(
            IOrder order, 
            List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                // A null order throws into the catch below, so it is logged rather than propagated
                // to the caller.
                if (order == null)
                    throw new ArgumentNullException(nameof(order));

                // Delivery orders are routed by service type and do not receive kitchenOrders; all
                // other orders go to CommonOrderHandle with the list unchanged.
                if (order is IDeliveryOrder deliveryOrder)
                {
                    DeliveryOrderHandle(deliveryOrder);
                }
                else
                {
                    CommonOrderHandle(order, kitchenOrders);
                }
            }
            catch (Exception ex)
            {
                // CommonOrderHandle and DeliveryOrderHandle catch their own errors, so this catch
                // mostly receives the null argument above.
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Marks a non-delivery order for auto closing under the CloseCommonOrders rule of its
        /// source in the V2 config. When the closing type does not use order status the method
        /// returns without marking, as it has no branch for that case.
        /// </summary>
        private void CommonOrderHandle(IOrder order, 
            List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при изменении.", order.Number);
                IPluginConfig pluginConfig = PluginContext.PluginConfig;

                if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                    
                    // Source matching trims both sides: an OriginName of " App " matches a source
                    // named "App ". A null or blank origin matches the first source whose Name is
                    // null or blank, and the first match wins when names repeat.
                    var sourceName = order.OriginName?.Trim();
                    
                    var source = string.IsNullOrWhiteSpace(sourceName) 
                        ? pluginV2?.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) 
                        : pluginV2?.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                    // A missing V2 entry also ends here, because the ?. lookups yield a null
                    // source; past this point pluginV2 is known to be non-null.
                    if (source == null)
                        return;
                    
                    if (!source.CloseCommonOrders.IsActive)
                        return;

                    // With balancer statuses the decision comes from the kitchen orders;
                    // otherwise, below, from the order's own Status.
                    if (source.CloseCommonOrders.IsUseBalancerStatuses)
                    {
                        // When no list was supplied, every kitchen order whose BaseOrderId equals
                        // this order's Id is fetched.
                        kitchenOrders = kitchenOrders ?? PluginContext.Operations.GetKitchenOrders(false).Where(x=>x.BaseOrderId == order.Id).ToList();

                        PluginContext.Logger.Info($"Заказ {order.Number}:{order.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseCommonOrders.ClosureOrderState}");

                        // An order with no kitchen orders is never marked in this mode; the Any
                        // check is needed because All would be true on an empty list.
                        if (kitchenOrders.Any())
                        {
                            // All stops at the first kitchen order ProcessKitchenOrder rejects, so
                            // later ones are not evaluated or logged. Example: with two kitchen
                            // orders at ordinals 3 and 1 and threshold "3", the order is marked
                            // only if the second passes through its stored Clear flag or State.
                            if (kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, order, source.CloseCommonOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                            {
                                PluginContext.Logger.Info($"Заказ {order?.Number}:{order?.Id} помечен на автозакрытие. " +
                                                          $" Сумма заказа {order?.ResultSum}. Cумма покрытая проведенными платежами {order?.ProcessedPaymentsSum}" +
                                                          $"  Статус заказа: {order?.Status}" +
                                                          $"  Статус доставки: {(order as IDeliveryOrder)?.DeliveryStatus.ToString()}" +
                                                          $"  Тип заказа: {order?.OrderType?.OrderServiceType.ToString()}" +
                                                          $"  Источник заказа: {order?.OriginName}");
                                order.MarkAsAutoClosing();
                            }
                        }
                    }
                    else if (EnumExtensions.ParseToEnum<OrderStatus>(source.CloseCommonOrders.ClosureOrderState) is OrderStatus orderState && orderState <= order.Status)
                    {
                        // Reached when the configured ClosureOrderState parses to an OrderStatus
                        // and the order's Status is at or past it in the enum's numeric order; an
                        // earlier status leaves the order unmarked until a later event.
                        PluginContext.Logger.Info($"Заказ {order?.Number}:{order?.Id} помечен на автозакрытие." +
                                                  $"  Сумма заказа {order?.ResultSum}. Cумма покрытая проведенными платежами {order?.ProcessedPaymentsSum}" +
                                                  $"  Статус заказа: {order?.Status}" +
                                                  $"  Статус доставки: {(order as IDeliveryOrder)?.DeliveryStatus.ToString()}" +
                                                  $"  Тип заказа: {order?.OrderType?.OrderServiceType.ToString()}" +
                                                  $"  Источник заказа: {order?.OriginName}");
                        order.MarkAsAutoClosing();
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Routes a delivery order by OrderServiceType: pickup to SelfDeliveryOrderHandle and
        /// courier to CourierDeliveryOrderHandle; any other service type is logged as found but not
        /// marked.
        /// </summary>
        private void DeliveryOrderHandle(
            IDeliveryOrder deliveryOrder)
        {
            try
            {
                //Проверка
                if (deliveryOrder == null)
                    throw new ArgumentNullException(nameof(deliveryOrder));

                PluginContext.Logger.InfoFormat("Найден подходящий заказ доставки {0} при изменении.", deliveryOrder.Number);
                IPluginConfig pluginConfig = PluginContext.PluginConfig;

                if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryPickUp)
                {
                    //Самовывоз
                    SelfDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
                else if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                {
                    //Доставка курьером
                    CourierDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from both delivery handlers, which have no try of their own.
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Marks a courier delivery order under the CloseDeliveryByCourierOrders rule of its source
        /// in the V2 config or, when the closing type does not use order status, under the V1
        /// DeliveryStatusCloseRule. Its caller passes no kitchen orders, so the balancer branch
        /// always queries them.
        /// </summary>
        private void CourierDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder, 
            List<IKitchenOrder> kitchenOrders = null)
        {
            if (deliveryOrder == null)
                throw new ArgumentNullException(nameof(deliveryOrder));

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                
                var sourceName = deliveryOrder.OriginName?.Trim();
                    
                // Same source matching as for common orders: names are trimmed, and a blank origin
                // goes to the first blank-named source.
                var source = string.IsNullOrWhiteSpace(sourceName) 
                    ? pluginV2?.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) 
                    : pluginV2?.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                // Unlike in CommonOrderHandle, each early exit here is logged with its reason.
                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }
                
                if (!source.CloseDeliveryByCourierOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder.Id} CloseDeliveryByCourierOrders не активно");
                    return;
                }
                
                if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses)
                {
                    // When no list was supplied, the kitchen orders are found by matching
                    // BaseOrderId to the delivery order's Id.
                    kitchenOrders = kitchenOrders ?? PluginContext.Operations.GetKitchenOrders(false).Where(x=>x.BaseOrderId == deliveryOrder.Id).ToList();
                    
                    PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryByCourierOrders.ClosureOrderState}");

                    if (kitchenOrders.Any())
                    {
                        // As for common orders, at least one kitchen order must exist and every
                        // one must pass ProcessKitchenOrder against the courier threshold.
                        if (kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryByCourierOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                        {
                            PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие." +
                                                      $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                                      $"  Статус заказа: {deliveryOrder?.Status}" +
                                                      $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                                      $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                                      $"  Источник заказа: {deliveryOrder?.OriginName}");
                            deliveryOrder.MarkAsAutoClosing();
                        }
                    }
                }
                else
                {
                    // Without balancer statuses, the configured ClosureOrderState is parsed as a
                    // DeliveryStatus and compared with the order's DeliveryStatus in enum order.
                    var courierDeliveryState = EnumExtensions.ParseToEnum<DeliveryStatus>(source.CloseDeliveryByCourierOrders.ClosureOrderState);

                    if (deliveryOrder.DeliveryStatus >= courierDeliveryState)
                    {
                        PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие." +
                                              $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                              $"  Статус заказа: {deliveryOrder?.Status}" +
                                              $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                              $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                              $"  Источник заказа: {deliveryOrder?.OriginName}");
                        deliveryOrder.MarkAsAutoClosing();
                    }
                    else
                    {
                        // A status below the threshold is logged with both values, and the order
                        // waits for a later event or tick.
                        PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder.Id} статус меньше {source.CloseDeliveryByCourierOrders.ClosureOrderState} ({deliveryOrder.DeliveryStatus}<{courierDeliveryState})");
                    }
                }
            }
            else
            {
                // V1 path: only the Sended and Delivered statuses can mark the order, each behind
                // its own flag in DeliveryStatusCloseRule; any other status returns without
                // marking.
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;
                
                if (!pluginV1.DeliveryStatusCloseRule.IsActive)
                    return;

                if (deliveryOrder.DeliveryStatus == DeliveryStatus.Sended)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingOnWayStatus)
                        return;
                    
                    PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие так как заказ в пути." +
                                              $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                              $"  Статус заказа: {deliveryOrder?.Status}" +
                                              $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                              $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                              $"  Источник заказа: {deliveryOrder?.OriginName}");
                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingDeliveredStatus)
                        return;
                    
                    PluginContext.Logger.Info($"Заказ доставки курьером {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие так как заказ в готовке." +
                                              $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                              $"  Статус заказа: {deliveryOrder?.Status}" +
                                              $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                              $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                              $"  Источник заказа: {deliveryOrder?.OriginName}");
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Marks a pickup delivery order under the CloseDeliveryPickUpOrders rule of its source in
        /// the V2 config or under the V1 SelfDeliveryStatusCloseRule. Unlike the courier handler it
        /// takes no kitchen order list and always queries kitchen orders itself in balancer mode.
        /// </summary>
        private void SelfDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
                throw new ArgumentNullException(nameof(deliveryOrder));

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                
                var sourceName = deliveryOrder.OriginName?.Trim();
                    
                var source = string.IsNullOrWhiteSpace(sourceName) 
                    ? pluginV2?.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) 
                    : pluginV2?.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                // Each early exit in this V2 path is logged with its reason, as in the courier
                // handler.
                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }
                
                if (!source.CloseDeliveryPickUpOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ доставки доставки самовывозом {deliveryOrder.Id} CloseDeliveryPickUpOrders не активно");
                    return;
                }
                
                if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses)
                {
                    var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false).Where(x=>x.BaseOrderId == deliveryOrder.Id).ToList();
                    
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryPickUpOrders.ClosureOrderState}");

                    if (kitchenOrders.Any())
                    {
                        // Every kitchen order of the pickup order must pass ProcessKitchenOrder
                        // against the pickup threshold, and an order with none is not marked.
                        if (kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryPickUpOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                        {
                            PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие." +
                                                      $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                                      $"  Статус заказа: {deliveryOrder?.Status}" +
                                                      $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                                      $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                                      $"  Источник заказа: {deliveryOrder?.OriginName}");
                            deliveryOrder.MarkAsAutoClosing();
                        }
                    }
                }
                else if (EnumExtensions.ParseToEnum<DeliveryPickUpEnum>(source.CloseDeliveryPickUpOrders.ClosureOrderState) is DeliveryPickUpEnum state)
                {
                    // Each DeliveryPickUpEnum value is tied to one check: New needs DeliveryStatus
                    // Pending, CookingStarted needs IsFullCookingStarted, and CookingCompleted
                    // needs IsFullCookingCompleted; any other value never marks the order.
                    // Example: with New configured, an order that has moved on from Pending no
                    // longer matches this branch.
                    bool isNewState = false;
                    if ((state == DeliveryPickUpEnum.New) && (deliveryOrder.DeliveryStatus == DeliveryStatus.Pending))
                    {
                        isNewState = true;
                    }
                    else if ((state == DeliveryPickUpEnum.CookingStarted) && (deliveryOrder.IsFullCookingStarted()))
                    {
                        isNewState = true;
                    }
                    else if ((state == DeliveryPickUpEnum.CookingCompleted) && (deliveryOrder.IsFullCookingCompleted()))
                    {
                        isNewState = true;
                    }

                    if (isNewState)
                    {
                        PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие." +
                                                  $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                                  $"  Статус заказа: {deliveryOrder?.Status}" +
                                                  $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                                  $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                                  $"  Источник заказа: {deliveryOrder?.OriginName}");
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // Reached when the configured state does not parse to a DeliveryPickUpEnum.
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder.Id} статус из конфига не найден {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                }
            }
            else
            {
                // V1 path: IsFullCookingStarted is tested first, so when it is true the cooked
                // branch is never reached, even if IsClosingCookingStatus is off and
                // IsClosingCookedStatus is on.
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;
                
                if (!pluginV1.SelfDeliveryStatusCloseRule.IsActive)
                    return;


                if (deliveryOrder.IsFullCookingStarted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookingStatus)
                        return;
                    
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие так как заказ в готовке." +
                                              $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                              $"  Статус заказа: {deliveryOrder?.Status}" +
                                              $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                              $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                              $"  Источник заказа: {deliveryOrder?.OriginName}");
                    deliveryOrder.MarkAsAutoClosing();
                }

                else if (deliveryOrder.IsFullCookingCompleted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookedStatus)
                        return;
                    
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder?.Number}:{deliveryOrder?.Id} помечен на автозакрытие так как заказ приготовлен" +
                                              $"  Сумма заказа {deliveryOrder?.ResultSum}. Cумма покрытая проведенными платежами {deliveryOrder?.ProcessedPaymentsSum}" +
                                              $"  Статус заказа: {deliveryOrder?.Status}" +
                                              $"  Статус доставки: {deliveryOrder?.DeliveryStatus.ToString()}" +
                                              $"  Тип заказа: {deliveryOrder?.OrderType?.OrderServiceType.ToString()}" +
                                              $"  Источник заказа: {deliveryOrder?.OriginName}");
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Decides whether one kitchen order has reached the closing threshold, which is the
        /// configured state parsed as an integer. The balancer ordinal from
        /// GetStatusForKitchenOrder is checked first. Failing that, the stored external data
        /// decides: a Deleted entry rejects, a Clear entry passes when closeOnClear is set, and
        /// otherwise its State must reach the threshold. A null kitchen order is logged and
        /// rejected.
        /// </summary>
        private bool ProcessKitchenOrder(
            IKitchenOrder kitchenOrder, 
            IOrder order,
            string closureOrderState,
            bool closeOnClear)
        {
            if (kitchenOrder != null)
            {
                var externalKitchenOrder =  ExternalDataStorage.GetData(kitchenOrder.Id);
                
                // The log shows the stored State next to the balancer ordinal, so mismatches
                // between the two sources are visible.
                PluginContext.Logger.Info($"Кухонный заказ {kitchenOrder.Number}:{kitchenOrder.Id} {order.Number}:{order.Id}, State = {externalKitchenOrder?.State} ({GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus)}) / Clear = {externalKitchenOrder?.Clear} / Deleted = {externalKitchenOrder?.Deleted}");
                
                // A threshold that is not an integer rejects every kitchen order, so in balancer
                // mode no order is marked while the config holds such a value.
                if (!int.TryParse(closureOrderState, out int closureIntState))
                    return false;

                // Example: threshold "3" with status Processed gives 3 >= 3 and passes without
                // looking at the external data; Processing4 gives 2 and falls through.
                if(GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus) >= closureIntState)
                {
                    return true;
                }

                // Without stored external data only the balancer ordinal can pass the kitchen
                // order.
                if (externalKitchenOrder == null)
                    return false;

                // Deleted is checked before Clear and State, so a deleted entry is rejected even
                // if it is cleared or past the threshold.
                if (externalKitchenOrder.Deleted)
                {
                    return false;
                }
                
                // closeOnClear comes from the V2 CloseOnClear setting, the same flag that switches
                // the handler to polling mode.
                if (closeOnClear && externalKitchenOrder.Clear)
                {
                    return true;
                }
                
                // The stored State is compared on the same integer scale as the threshold.
                if (externalKitchenOrder.State >= closureIntState)
                {
                    return true;
                }
            }
            else
            {
                PluginContext.Logger.Info($"Заказ {order.Number} - кухонный заказ не найден");
            }
            
            return false;
        }

        /// <summary>
        /// Dispose(true) stops the timers or notification subscriptions so no further ticks or
        /// events are delivered, and the finalizer is suppressed since nothing is left for it to
        /// do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed subscriptions are released, and only when called from Dispose; the
        /// finalizer path does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && subscriptions != null)
            {
                subscriptions.Dispose();
            }
        }

        /// <summary>
        /// Calls Dispose(false), which releases nothing.
        /// </summary>
        ~OrderChangeHandler()
        {
            Dispose(false);
        }
    }
}
