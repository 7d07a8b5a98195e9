/*
 * Sends one agent message as a JSON POST over plain HTTP to serverUrl plus the per-message path
 * from msgUrlMap, both kept by WebMessengerChannel, and returns the response body as a string.
 * Failures are logged and rethrown with their original type. This lets Messenger.SendMessage tell
 * network errors, which trigger a protocol fallback, from other errors.
 */
using System;
using System.Net;
using System.Text;

using System.IO;

using Agent.Common;
using Newtonsoft.Json.Linq;

namespace Agent.Communication
{
    public class HttpMessengerChannel : WebMessengerChannel
    {
        public HttpMessengerChannel() : base()
        {
            ProtocolName = "http";
            UpdateUrl();
        }

        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string msgCode = msgUrlMap[msgType];
            string responseData = null;
            // A null body is refused only for StartUp, returning null without a request; every
            // other message type sends an empty JSON object "{}".
            if(message == null)
            {
                if (msgType == Constants.AgentToServerMsgType.StartUp)
                {
                    Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return responseData;
                }
                else
                {
                    message = new JObject().ToString();
                }
                
            }
            try
            {
                string url = serverUrl;
                
                // A null path leaves the bare server URL as the target.
                if (msgCode != null)
                {
                    url += msgCode;

                }

                // Turning off Expect100Continue on this ServicePoint sends the body at once
                // instead of waiting for a 100 Continue reply.
                WebRequest request = WebRequest.Create(url);
                ((HttpWebRequest)request).ServicePoint.Expect100Continue = false;
                request.Method = "POST";

                byte[] messageData = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count; e.g. "é" is one
                // character but two bytes.
                request.ContentLength = messageData.Length;

                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO", "ABCDEF"));
                UpdateHeader(request.Headers);

                // The body must be fully written before GetResponse, which throws WebException for
                // error status codes as well as network failures.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(messageData, 0, messageData.Length);
                requestStream.Close();

                WebResponse webResponse = request.GetResponse();
                Stream responseStream = webResponse.GetResponseStream();
                
                if (responseStream.CanSeek)
                {
                    responseStream.Seek(0, SeekOrigin.Begin);
                }
                
                StreamReader streamReader = new StreamReader(responseStream);

                responseData = streamReader.ReadToEnd();

                streamReader.Close();
                responseStream.Close();
                webResponse.Close();
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage :\n{0}", e);
                // Rethrowing keeps the exception type that Messenger's catch blocks switch on.
                throw e;
            }
            return responseData;
        }//End of SendMessage
    }//End of class
}//End of namespace
