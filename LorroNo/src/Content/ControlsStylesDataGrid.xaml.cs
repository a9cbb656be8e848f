/*
 * Shows up to 100 orders for one chosen day in a grid, optionally narrowed to order ids containing
 * typed text, and lets the user resume a held print job for an order. The constructor takes a
 * snapshot of the local print queues, binds one shared observable collection to the grid, defaults
 * the date to today, starts a 30-second timer and runs the first load. The timer, the refresh and
 * search buttons, and Enter in the order id box all call LoadDataAsync. LoadDataAsync reads the
 * filters on the UI thread, queries on a worker thread, and refills the shared collection through
 * the dispatcher. An isLoading flag drops any load requested while another is still running.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using LorroNo.Model;
using LorroNo.Repo;
using System.Windows.Threading;
using System.Windows.Input;

namespace LorroNo.Content
{
    /// <summary>
    /// 订单列表的交互逻辑
    /// </summary>
    public partial class ControlsStylesDataGrid : UserControl
    {
        /// <summary>
        /// Queue snapshot taken once at construction; Button_Print looks printers up here by name.
        /// </summary>
        private static readonly ILog logger = App.GetLogger(typeof(ControlsStylesDataGrid));
        private PrintQueueCollection printQueues;
        private ObservableCollection<OrderModel> orders;
        private DispatcherTimer refreshTimer;
        private bool isLoading = false;

        public ControlsStylesDataGrid()
        {
            InitializeComponent();
            try
            {
                logger.Info("初始化订单列表组件");
                // Only the queue collection outlives the using block; the server object is
                // disposed right after the queues are read.
                using (PrintServer printServer = new LocalPrintServer())
                {
                    printQueues = printServer.GetPrintQueues();
                }
                orders = new ObservableCollection<OrderModel>();
                // The grid stays bound to this one instance for the control's lifetime, so loads
                // clear and refill it instead of replacing it.
                OrderDataGrid.ItemsSource = orders;
                datePicker.SelectedDate = DateTime.Today;  // 默认选择当天日期
                InitializeRefreshTimer();
                LoadDataAsync();
                logger.Info("订单列表组件初始化完成");
            }
            catch (Exception ex)
            {
                logger.Error("初始化订单列表组件时出错", ex);
                MessageBox.Show($"初始化订单列表失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InitializeRefreshTimer()
        {
            refreshTimer = new DispatcherTimer();
            refreshTimer.Interval = TimeSpan.FromSeconds(30); // 30秒刷新一次
            // Every tick goes through the same isLoading guard, so a slow query is not stacked
            // with overlapping ones.
            refreshTimer.Tick += (s, e) => LoadDataAsync();
            refreshTimer.Start();
        }

        /// <summary>
        /// Async void so it can be fired from the timer and from handlers without awaiting. The
        /// flag is set and cleared only on the UI thread around the await, and it is cleared in
        /// finally. That also happens when the worker fails, because the worker catches its own
        /// errors.
        /// </summary>
        private async void LoadDataAsync()
        {
            if (isLoading) return;

            try
            {
                isLoading = true;
                
                // 在UI线程获取控件值
                DateTime selectedDate = datePicker.SelectedDate ?? DateTime.Today;
                string searchOrderId = string.IsNullOrWhiteSpace(orderId.Text) ? string.Empty : orderId.Text.Trim();
                
                logger.Debug($"开始加载订单数据 - 日期: {selectedDate}, 订单号: {searchOrderId}");
                
                await Task.Run(() =>
                {
                    try
                    {
                        var repo = new OrderRepository();
                        // date() on both sides compares calendar days only, ignoring the time of
                        // CreateTime. An empty id makes the "@orderId = ''" branch true, which
                        // matches every order. Typed "123" becomes "%123%", a contains match that
                        // also finds "A1234". Results are newest first, capped at 100. This local
                        // orders shadows the field, hence this.orders below.
                        var orders = repo.Get<OrderModel>(@"select * from ""Order"" 
                              where date(CreateTime) = date(@date1) 
                              and (OrderId like @orderId or @orderId = '') 
                              order by CreateTime desc 
                              limit 100", 
                            new { 
                                date1 = selectedDate.ToString("yyyy-MM-dd"),
                                orderId = string.IsNullOrEmpty(searchOrderId) ? 
                                    string.Empty : 
                                    "%" + searchOrderId + "%"
                            });

                        // 在UI线程更新集合
                        Dispatcher.Invoke(() =>
                        {
                            // The bound collection raises change events to the grid, so it must be
                            // modified on the UI thread. Clearing first means a query returning
                            // nothing empties the list.
                            this.orders.Clear();
                            if (orders != null)
                            {
                                foreach (var order in orders)
                                {
                                    // Null rows from the repository are skipped rather than shown
                                    // as blank grid lines.
                                    if (order != null)
                                    {
                                        this.orders.Add(order);
                                    }
                                }
                            }
                            logger.Info($"已加载 {this.orders.Count} 条订单记录");
                        });
                    }
                    catch (Exception taskEx)
                    {
                        logger.Error("Task内部加载数据出错", taskEx);
                        // 在UI线程显示错误
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show($"加载订单数据失败：{taskEx.Message}", "错误", 
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                logger.Error("加载订单数据时出错", ex);
                MessageBox.Show($"加载订单数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Synchronous variant of the same query that builds and returns a new collection instead
        /// of filling the bound one.
        /// </summary>
        private ObservableCollection<OrderModel> GetData()
        {
            try
            {
                logger.Debug("开始执行数据库查询");
                var orderRepo = new OrderRepository();

                // 在UI线程获取控件值
                DateTime selectedDate = DateTime.Today;
                string searchOrderId = string.Empty;
                
                try
                {
                    // Dispatcher.Invoke lets this run from a worker thread. If it is called on the
                    // UI thread, the delegate runs directly.
                    Dispatcher.Invoke(() =>
                    {
                        selectedDate = datePicker.SelectedDate ?? DateTime.Today;
                        searchOrderId = string.IsNullOrWhiteSpace(orderId.Text) ? 
                            string.Empty : orderId.Text.Trim();
                    });
                }
                catch (Exception ex)
                {
                    logger.Warn("获取UI控件值时出错，使用默认值", ex);
                }

                logger.Debug($"查询参数 - 日期: {selectedDate}, 订单号: {searchOrderId}");

                var orders = orderRepo.Get<OrderModel>(@"select * from ""Order"" 
                      where date(CreateTime) = date(@date1) 
                      and (OrderId like @orderId or @orderId = '') 
                      order by CreateTime desc 
                      limit 100", 
                    new { 
                        date1 = selectedDate.ToString("yyyy-MM-dd"),
                        orderId = string.IsNullOrEmpty(searchOrderId) ? string.Empty : "%" + searchOrderId + "%"
                    });

                var collection = new ObservableCollection<OrderModel>();
                if (orders != null)
                {
                    foreach (var order in orders)
                    {
                        if (order != null)
                        {
                            collection.Add(order);
                        }
                    }
                }

                logger.Debug($"查询完成，返回 {collection.Count} 条记录");
                return collection;
            }
            catch (Exception ex)
            {
                logger.Error("获取订单数据时出错", ex);
                // Rethrown wrapped, with the original as inner exception, so the caller decides
                // how to report it.
                throw new Exception($"数据库查询失败: {ex.Message}", ex);
            }
        }

        // 手动刷新
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                logger.Info("手动刷新订单列表");
                // The load continues after this returns, so this catch only sees failures raised
                // before the first await.
                LoadDataAsync();
            }
            catch (Exception ex)
            {
                logger.Error("刷新订单列表时出错", ex);
            }
        }

        // 搜索订单
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                logger.Info($"搜索订单 - 日期: {datePicker.SelectedDate}, 订单号: {orderId.Text}");
                LoadDataAsync();
            }
            catch (Exception ex)
            {
                logger.Error("搜索订单时出错", ex);
            }
        }

        /// <summary>
        /// 重新执行打印
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Print(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag carries the order's TaskId. A null Tag gives a null string and
                // the invalid-id message. A non-string Tag throws on the cast and lands in the
                // outer catch.
                string taskId = (string)((Button)sender).Tag;
                logger.Info($"尝试重新打印任务: {taskId}");

                if (string.IsNullOrEmpty(taskId))
                {
                    MessageBox.Show("无效的任务ID", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var orderRepository = new OrderRepository();
                // Looked up fresh from the database rather than taken from the grid row. Only the
                // first match is used if TaskId repeats.
                var order = orderRepository.Get<OrderModel>("select * from \"Order\" where TaskId=@TaskId", new { TaskId = taskId }).FirstOrDefault();

                if (order == null)
                {
                    MessageBox.Show("找不到对应的订单", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Exact, case-sensitive name match against the snapshot taken at construction, so
                // a printer added later is not found.
                var printQueue = printQueues.Where(a => a.Name == order.PrinterName).FirstOrDefault();
                if (printQueue != null)
                {
                    // Refresh reloads the queue's state so the job list reflects current jobs
                    // rather than those at construction time.
                    printQueue.Refresh();
                    // Jobs are matched by job name equal to the order's FileName. Only the first
                    // such job is resumed.
                    var job = printQueue.GetPrintJobInfoCollection().
                        Where(a => a.Name == order.FileName).FirstOrDefault();
                    
                    if (job != null)
                    {
                        job.Resume();
                        logger.Info($"已恢复打印任务: {taskId}");
                        MessageBox.Show("打印任务已恢复", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        logger.Warn($"在打印队列中未找到任务: {taskId}");
                        MessageBox.Show("在打印队列中未找到该任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    logger.Warn($"找不到打印机: {order.PrinterName}");
                    MessageBox.Show($"找不到打印机: {order.PrinterName}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                logger.Error("执行打印操作时出错", ex);
                MessageBox.Show($"打印操作失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                refreshTimer?.Stop();
                // The timer is created only in the constructor, so after unload this instance no
                // longer refreshes automatically.
                refreshTimer = null;
                logger.Info("订单列表组件已卸载");
            }
            catch (Exception ex)
            {
                logger.Error("卸载订单列表组件时出错", ex);
            }
        }

        private void orderId_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the order id box behaves like the search button, reusing its logging and
            // load.
            if (e.Key == Key.Return)
            {
                Search_Click(sender, e);
            }
        }
    }
}
