/*
 * Handles pre-open-session, the only method accepted before a token exists. It refuses an already
 * open session, issues a new session token and replies with it and the program version. That token
 * must come back inside the signed data of open-session, update-ca and update-crl.
 */
using System;

using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("pre-open-session")]
    class PreOpenSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            if (session.isOpen)
            {
                throw new GARDELIXException("Сессия уже открыта", "SESSION_ALREADY_OPEN");
            }
            var responseObj = new JObject();
            session.GenerateNewSessionToken();
            responseObj.Add("token", session.sessionToken);
            responseObj.Add("version", Shared.Version);   
            return responseObj;
        }
    }
}
