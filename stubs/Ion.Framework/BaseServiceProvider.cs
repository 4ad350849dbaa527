// Stand-in for the device's Ion framework: the base of a package's service provider, which the agent calls.
using System.Collections.Generic;
using Ion.Framework.Core;

namespace Ion.Framework.Service
{
    public abstract class BaseServiceProvider
    {
        protected BaseServiceProvider(string identifier)
        {
        }

        public abstract void RegisterServices();

        protected void RegisterServices(List<IService> services)
        {
            foreach (IService service in services)
            {
                ServiceManager.GetInstance().RegisterService(service);
                IEventSubscribers subscribers = service as IEventSubscribers;
                if (subscribers == null)
                    continue;
                IEnumerator<EventSubscriberAttribute> enumerator = subscribers.GetEventSubscribers();
                while (enumerator.MoveNext())
                {
                    EventManager.GetInstance().Register(service, enumerator.Current);
                }
            }
        }
    }
}
