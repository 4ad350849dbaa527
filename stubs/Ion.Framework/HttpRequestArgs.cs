// Stand-in for the device's Ion framework: the arguments of a web request ("name=value&..."), the role of
// its user, and the configuration components it names in "group" (each with the "<component>.<param>" values).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ion.Services.Web
{
    public enum IonRole
    {
        Anonymous,
        Viewer,
        Operator,
        Administrator
    }

    public enum HttpStatusCodes
    {
        ClientErrorBadRequest = 400,
        ClientErrorForbidden = 403,
        ServerErrorServiceUnavailable = 503
    }

    public class IonException : Exception
    {
        public IonException(string code, HttpStatusCodes status)
          : base(code)
        {
            Status = status;
        }

        public HttpStatusCodes Status { get; private set; }
    }

    public class HttpComponent
    {
        public HttpComponent(string name, Dictionary<string, string> parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
    }

    public class HttpRequestArgs
    {
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpRequestArgs(IonRole role, string query)
        {
            Role = role;
            foreach (string pair in query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(index < 0 ? pair : pair.Substring(0, index));
                m_Values[name] = index < 0 ? String.Empty : Uri.UnescapeDataString(pair.Substring(index + 1));
            }
        }

        public IonRole Role { get; private set; }

        public string this[string name]
        {
            get
            {
                string value;
                return m_Values.TryGetValue(name, out value) ? value : null;
            }
        }

        public List<HttpComponent> HttpComponentList
        {
            get
            {
                string group = this["group"] ?? String.Empty;
                return group.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => new HttpComponent(name,
                    m_Values.Where(x => x.Key.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(x => x.Key.Substring(name.Length + 1), x => x.Value))).ToList();
            }
        }
    }
}
