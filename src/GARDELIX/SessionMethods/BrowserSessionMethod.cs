/*
 * Base for the handlers of browser requests. processMessage checks the session state, points the
 * parameter getters at the request's data object, runs the subclass's doProcessMessage, and wraps
 * its result or any exception into a reply envelope. The getters read from the message field: it
 * holds the whole request while methodName and requestId are read, and the data object afterwards.
 * Until a session token exists only pre-open-session is accepted, and until the session is open
 * only the methods in nonSessionMethods are. A handler's session field is set only once these
 * checks pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [ComVisible(false)]
    public abstract class BrowserSessionMethod
    {
        /// <summary>
        /// Methods accepted before the session is open. While no token has been issued, the token
        /// check in processMessage narrows this to pre-open-session alone.
        /// </summary>
        private List<String> nonSessionMethods = new List<String> { "pre-open-session", "open-session" , "update-ca", "update-crl"};
        protected internal BrowserSession session;
        protected internal JObject message;
        protected String methodName;
        /// <summary>
        /// Implemented by each handler. It runs after session and message point at the request, and
        /// its result becomes the reply's data.
        /// </summary>
        public abstract JToken doProcessMessage();

        protected String hostUri => session.hostUri;

        /// <summary>
        /// Returns the named array as strings, and a missing key gives null. A value that is not an
        /// array also gives null, or with throwIfAbsent the incompatible-type error rather than the
        /// missing-parameter one.
        /// </summary>
        protected List<String> getArray(String paramName, bool throwIfAbsent = true)
        {
            List<String> result = null;
            if (message != null && message.ContainsKey(paramName))
            {
                try
                {
                    var arr = message.Value<JArray>(paramName);
                    result = new List<String>();
                    foreach (var jval in arr.Children())
                    {
                        result.Add(jval.Value<string>());
                    }
                }
                catch
                {
                    // A partly read list is not returned as if it were complete.
                    result = null;
                    if (throwIfAbsent)
                    {
                        throw new GARDELIXException("Несовместимый тип параметра " + paramName, null);
                    }
                }
            }
            if (result == null & throwIfAbsent)
            {
                throw new GARDELIXException("В параметре запроса отсутствует " + paramName, null);
            }
            return result;
        }

        /// <summary>
        /// A key that is present but holds a JSON null counts as absent here, so it throws when
        /// throwIfAbsent is set.
        /// </summary>
        protected String getString(String paramName, bool throwIfAbsent = true)
        {
            string value = null;
            if (message != null && message.ContainsKey(paramName))
            {
                value = (string)message[paramName];
            }
            if (value == null & throwIfAbsent)
            {
                throw new GARDELIXException("В параметре запроса отсутствует " + paramName, null);
            }
            return value;
        }

        /// <summary>
        /// An absent key gives false when throwIfAbsent is off. Unlike getString, a present key is
        /// never treated as absent and is converted by the JToken cast.
        /// </summary>
        protected bool getBool(String paramName, bool throwIfAbsent=true)
        {
            bool value = false;
            if (message != null && message.ContainsKey(paramName))
            {
                value = (bool)message[paramName];
            }
            else if (throwIfAbsent)
            {
                throw new GARDELIXException("В параметре запроса отсутствует " + paramName, null);
            }
            return value;
        }

        /// <summary>
        /// Same rules as getBool, with 0 as the value for an absent key.
        /// </summary>
        protected int getInt(String paramName, bool throwIfAbsent = true)
        {
            var value = 0;
                if (message != null && message.ContainsKey(paramName))
            {
                value = (int)message[paramName];
            }
            else if (throwIfAbsent)
            {
                throw new GARDELIXException("В параметре запроса отсутствует " + paramName, null);
            }
            return value;
        }

        /// <summary>
        /// Read from the data object, so it is only meaningful inside doProcessMessage, and it
        /// throws if the parameter is missing.
        /// </summary>
        protected String UserId => getString("GARDELIX_USER_ID", true);

        public JObject processMessage(BrowserSession session, JObject message)
        {
            // Set to the whole request first, so that methodName and requestId below are read from
            // the envelope rather than from data.
            this.message = message;
            var methodName = this.getString("methodName", false);
            var requestId = this.getString("requestId", false);
            var resultMessage = new JObject();
            JToken responseData;
            try
            {
                // These checks use the session passed in, because the session field is not yet
                // set.
                if (session.sessionToken == null && !methodName.Equals("pre-open-session"))
                {
                    throw new GARDELIXException("Сессия не открыта", "SESSION_NOT_OPENED");
                }
                if (!session.isOpen && !this.nonSessionMethods.Contains(methodName))
                {
                    throw new GARDELIXException("Сессия не открыта", "SESSION_NOT_OPENED");
                }
                // Only now are the fields switched to the handler's view: the session, the data
                // object as message, and the method name.
                this.session = session;
                this.message = (JObject)message["data"];
                this.methodName = methodName;
                responseData = doProcessMessage();
            }
            catch (Exception e)
            {
                // Only GARDELIXException text is shown as is; other exceptions report full details
                // under INTERNAL_ERROR.
                String messageText = (e is GARDELIXException) ? e.Message : e.ToString();
                String code = (e is GARDELIXException)?((GARDELIXException)e).Code:"INTERNAL_ERROR";
                var error = new JObject { { "message", messageText }, { "code", code } };
                responseData = new JObject { { "error", error } };
            }

            // Envelope fields are filled even after a failure, so each reply carries the session
            // id, request id and method name.
            resultMessage.Add("sessionId", session.id);
            resultMessage.Add("requestId", requestId);
            resultMessage.Add("methodName", methodName);

            JObject responseObj = responseData as JObject;
            // Any JObject reply with an error key gets hasError, with the inner error object as
            // data. This holds whether the reply was built by the catch above or returned by a
            // handler.
            if ((responseObj != null)&&(responseObj.ContainsKey("error")))
            {
                resultMessage["hasError"] = true;
                resultMessage["data"] = responseObj["error"];
            }
            else
            {
                resultMessage.Add("data", responseData);
            }
            return resultMessage;
        }
    }
}
