/*
 * Sends one agent message to the server as a JSON POST over plain HTTP and returns the response
 * body as text. The base class supplies the server URL and the path for each message type, and
 * each call builds a new request, writes the body, then reads the whole reply. Failures are logged
 * and rethrown to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Constants;
using FileAnalysisAgent.Log;
using Newtonsoft.Json.Linq;

namespace FileAnalysisAgent.Communication
{
    public class HttpMessengerChannel : WebMessengerChannel
    {
        public HttpMessengerChannel()
            : base()
        {
            this.ProtocolName = "http";
            UpdateUrl();
        }

        // for normal http
        public override string SendMessage(global::Constants.AgentToServerMsgType msgType, string message)
        {
            // This lookup is outside the try block, so a message type missing from the map throws
            // KeyNotFoundException without being logged here.
            string apiUrl = msgUrlMap[msgType];
            string recvMsg = null;

            // A null AGENT_DATA payload returns null and sends nothing. Any other type is sent as
            // an empty JSON object, "{}", which is what the alive probes in Messenger rely on.
            if (message == null)
            {
                if(msgType == global::Constants.AgentToServerMsgType.AGENT_DATA)
                {
                    Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return recvMsg;
                }
                else
                {
                    message = new JObject().ToString();
                }
            }

            try
            {
                string urlStr = serverUrl;
                if (apiUrl != null)
                {
                    urlStr += apiUrl;
                }
                
                 // Turning off Expect100Continue on this endpoint's service point sends the body
                 // with the headers, without waiting for a 100 Continue reply.
                 WebRequest request = WebRequest.Create(urlStr);
                ((HttpWebRequest)request).ServicePoint.Expect100Continue = false;
             
                  request.Method = "POST";
                byte[] data = Encoding.UTF8.GetBytes(message);
          
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count. A message
                // holding one "é" declares 2 bytes.
                request.ContentLength = data.Length;
                // set cookie handler
                ((HttpWebRequest)request).CookieContainer = new System.Net.CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new System.Uri(serverUrl), new System.Net.Cookie("JSESSIONIDSSO", "ABCDEF"));
                UpdateHeader(request.Headers);
                
                // Sending Request
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                
                // Receiving Response
             
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                if (responseStream.CanSeek)
                {
                    responseStream.Seek(0, SeekOrigin.Begin);
                }
                StreamReader reader = new StreamReader(responseStream);
                recvMsg = reader.ReadToEnd();
                reader.Close();
                responseStream.Close();
                response.Close();
            }
            catch (Exception exception)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage :\n{0}", exception);
                // Rethrowing lets Messenger.SendMessage decide by exception type. WebException,
                // which HttpWebRequest also raises for error status codes, leads to a fallback and
                // one retry.
                throw exception;
            }

            return recvMsg;
        }
    }
}
