// Stand-in for the device's Ion framework: the base of an HTTP service, its request table, its checks and
// the configuration actions carried out on the data objects that a service holds ("<group>.<unique id>").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ion.Framework.Http;
using Ion.Framework.Service;

namespace Ion.Services.Web.Core
{
    public static class HttpConfigurationTargetConstants
    {
        public const string ParamList = "paramlist";
        public const string SetParams = "setparams";
        public const string ReloadParams = "reloadparams";
        public const string SaveParams = "saveparams";
    }

    public class HttpTransaction
    {
        public HttpTransaction(HttpRequestArgs args)
        {
            Components = new List<HttpComponent>();
        }

        public List<HttpComponent> Components { get; private set; }

        public void Enlist(HttpComponent component)
        {
            Components.Add(component);
        }
    }

    public abstract class HttpService
    {
        protected ServiceEventHandler m_GenericEventHandler;

        protected HttpService()
        {
            m_GenericEventHandler = OnEventFired;
            VTable = new Dictionary<string, Func<HttpContext, HttpRequestArgs, string>>(StringComparer.OrdinalIgnoreCase);
            VTable.Add(HttpConfigurationTargetConstants.ParamList, ParamList);
            VTable.Add(HttpConfigurationTargetConstants.SetParams, SetParams);
            VTable.Add(HttpConfigurationTargetConstants.ReloadParams, ReloadParams);
            VTable.Add(HttpConfigurationTargetConstants.SaveParams, SaveParams);
        }

        public Dictionary<string, Func<HttpContext, HttpRequestArgs, string>> VTable { get; private set; }

        public virtual string ParamList(HttpContext context, HttpRequestArgs args)
        {
            return String.Empty;
        }

        public virtual string SetParams(HttpContext context, HttpRequestArgs args)
        {
            return String.Empty;
        }

        public virtual string ReloadParams(HttpContext context, HttpRequestArgs args)
        {
            return String.Empty;
        }

        public virtual string SaveParams(HttpContext context, HttpRequestArgs args)
        {
            return String.Empty;
        }

        public virtual bool IsConfigurationComponentSupported(string name)
        {
            return true;
        }

        public virtual void ProcessEventRegistration(bool register)
        {
        }

        public virtual void OnEventFired(string sender, string topic, EventArgs e)
        {
        }

        protected void ValidateSecurity(HttpRequestArgs args, IonRole role)
        {
            if (args.Role < role)
                throw new IonException("E_ACCESS_DENIED", HttpStatusCodes.ClientErrorForbidden);
        }

        protected void ValidateToken(string name, HttpRequestArgs args)
        {
            if (String.IsNullOrEmpty(args[name]))
                throw new IonException("E_MISSING_" + name.ToUpperInvariant(), HttpStatusCodes.ClientErrorBadRequest);
        }

        protected void ValidateService(IService service)
        {
            if (service == null)
                throw new IonException("E_SERVICE_UNAVAILABLE", HttpStatusCodes.ServerErrorServiceUnavailable);
        }

        // Checks every enlisted component and parameter before any is changed.
        protected string ExecuteTransactionalConfigurationAction(HttpTransaction transaction, string action, IService service)
        {
            List<IDataObject> dataObjects = new List<IDataObject>();
            foreach (HttpComponent component in transaction.Components)
            {
                IDataObject dataObject = FindDataObject((BaseService)service, component.Name.Substring(component.Name.IndexOf('.') + 1));
                if (dataObject == null || (action == HttpConfigurationTargetConstants.SetParams && !component.Parameters.Keys.All(dataObject.Parameters.ContainsKey)))
                    throw new IonException("E_INVALID_COMPONENT", HttpStatusCodes.ClientErrorBadRequest);
                dataObjects.Add(dataObject);
            }
            StringBuilder output = new StringBuilder();
            for (int i = 0; i < dataObjects.Count; i++)
            {
                HttpComponent component = transaction.Components[i];
                if (action == HttpConfigurationTargetConstants.ParamList)
                {
                    foreach (KeyValuePair<string, string> parameter in dataObjects[i].Parameters)
                        output.AppendFormat("{0}.{1}={2}\r\n", component.Name, parameter.Key, parameter.Value);
                }
                else if (action == HttpConfigurationTargetConstants.SetParams)
                {
                    foreach (KeyValuePair<string, string> parameter in component.Parameters)
                        dataObjects[i].Parameters[parameter.Key] = parameter.Value;
                }
                else if (action == HttpConfigurationTargetConstants.SaveParams)
                    dataObjects[i].Save();
                else if (action == HttpConfigurationTargetConstants.ReloadParams)
                    dataObjects[i].Reload();
            }
            return output.ToString();
        }

        private static IDataObject FindDataObject(BaseService service, string uniqueId)
        {
            foreach (Dictionary<string, IDataObject> collection in service.m_DataObjectCollections2)
            {
                IDataObject dataObject;
                if (collection.TryGetValue(uniqueId, out dataObject))
                    return dataObject;
            }
            return null;
        }
    }
}
