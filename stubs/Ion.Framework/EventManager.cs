// Stand-in for the device's Ion framework: its event bus, delivering each fired topic to its subscribers.
using System;
using System.Collections.Generic;

namespace Ion.Framework.Core
{
    public interface IEventSubscribers
    {
        IEnumerator<EventSubscriberAttribute> GetEventSubscribers();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventSubscriberAttribute : Attribute
    {
        public EventSubscriberAttribute(string topic, Action<object, string, EventArgs> handler, bool exclusive = false)
        {
            Topic = topic;
            Handler = handler;
        }

        public string Topic { get; private set; }
        public Action<object, string, EventArgs> Handler { get; private set; }
    }

    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(string source)
          : this(DateTime.UtcNow, source)
        {
        }

        public EventManagerArgs(DateTime timestamp, string source)
        {
            Timestamp = timestamp;
            Source = source;
            Args = new Dictionary<string, object>();
        }

        public DateTime Timestamp { get; private set; }
        public string Source { get; private set; }
        public string Message { get; set; }
        public Dictionary<string, object> Args { get; private set; }

        public object this[string key]
        {
            get
            {
                object value;
                return Args.TryGetValue(key, out value) ? value : null;
            }
        }
    }

    public class EventManager
    {
        private static EventManager m_Instance = new EventManager();
        private readonly List<EventSubscriberAttribute> m_Subscribers = new List<EventSubscriberAttribute>();

        public static EventManager GetInstance()
        {
            return m_Instance;
        }

        public static void Reset()
        {
            m_Instance = new EventManager();
        }

        public void Register(object owner, EventSubscriberAttribute subscriber)
        {
            lock (m_Subscribers)
            {
                m_Subscribers.Add(subscriber);
            }
        }

        public void Fire(object sender, string topic, EventArgs e)
        {
            List<EventSubscriberAttribute> subscribers;
            lock (m_Subscribers)
            {
                subscribers = m_Subscribers.FindAll(x => String.Equals(x.Topic, topic, StringComparison.OrdinalIgnoreCase));
            }
            foreach (EventSubscriberAttribute subscriber in subscribers)
            {
                subscriber.Handler(sender, topic, e);
            }
        }
    }
}
