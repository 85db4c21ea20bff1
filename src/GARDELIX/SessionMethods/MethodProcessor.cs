/*
 * Dispatches incoming messages by name. At construction it scans the assembly for classes marked
 * with SessionMethod, creates one instance of each and maps the attribute's name to that instance.
 * doProcessMessage then finds the handler for methodName, hands it this session and message, and
 * returns its result. Unknown names raise GARDELIXException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace GARDELIX.SessionMethods
{
    class SessionMethod : Attribute
    {
        readonly string methodName;

        public SessionMethod(string methodName)
        {
            this.methodName = methodName;
        }

        public string MethodName
        {
            get { return methodName; }
        }
    }

    class MethodProcessor : GARDELIX.SessionMethods.BrowserSessionMethod
    {
        Dictionary<string, BrowserSessionMethod> methods = new Dictionary<string, BrowserSessionMethod>();
        public MethodProcessor()
        {
            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                var attr = t.GetCustomAttribute(typeof(SessionMethod)) as SessionMethod;
                if (attr != null)
                {
                    BrowserSessionMethod obj = Activator.CreateInstance(t) as BrowserSessionMethod;
                    // Dictionary.Add throws if two classes carry the same name, so method names
                    // must be unique.
                    methods.Add(attr.MethodName, obj);
                }
            }
        }

        public override JToken doProcessMessage()
        {
            BrowserSessionMethod method;
            if (methods.TryGetValue(methodName, out method))
            {
                // Handler instances are shared and reused, so their session and message are
                // overwritten on every call.
                method.session = session;
                method.message = message;
                return method.doProcessMessage();
            }
            else
            {
                throw new GARDELIXException("Неподдерживаемый метод");
            }
        }
    }
}
