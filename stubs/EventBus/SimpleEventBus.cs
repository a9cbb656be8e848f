// 替代品：EventBus（SimpleEventBus）库。真实库在本机的包源中没有，此处是自己写的最小实现，
// 只含程序用到的成员：默认总线、注册/注销订阅者、把事件投递给参数类型能接收它的 [EventSubscriber] 方法。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace EventBus
{
    /// <summary>
    /// 标记订阅方法：公开的实例方法，只有一个参数，参数类型决定它接收哪些事件。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventSubscriberAttribute : Attribute
    {
    }

    public class SimpleEventBus
    {
        private static readonly SimpleEventBus DefaultEventBus = new SimpleEventBus();

        private readonly List<object> _subscribers = new List<object>();

        /// <summary>全程序共用的一条总线</summary>
        public static SimpleEventBus GetDefaultEventBus()
        {
            return DefaultEventBus;
        }

        public void Register(object subscriber)
        {
            lock (_subscribers)
            {
                if (!_subscribers.Contains(subscriber))
                {
                    _subscribers.Add(subscriber);
                }
            }
        }

        public void Deregister(object subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// 每个已注册订阅者中能接收该事件的 [EventSubscriber] 方法各在一个任务上调用，Post 立即返回。
        /// </summary>
        public void Post(object eventObject)
        {
            object[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (object subscriber in subscribers)
            {
                foreach (MethodInfo method in subscriber.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(eventObject)
                        && method.IsDefined(typeof(EventSubscriberAttribute), true))
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                method.Invoke(subscriber, new[] { eventObject });
                            }
                            catch (TargetInvocationException ex)
                            {
                                Trace.TraceError("处理事件失败: " + ex.InnerException);
                            }
                        });
                    }
                }
            }
        }
    }
}
