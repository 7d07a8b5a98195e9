/*
 * Performs the same JSON POST exchange as the HTTP channel but over HTTPS, returning the response
 * body and rethrowing any failure after logging it. Before each request it sets process-wide
 * ServicePointManager options. The certificate check and allowed TLS versions it chooses therefore
 * apply to every later HttpWebRequest in the process, not just this channel's.
 */
using System;
using System.Net;
using System.Text;

using System.IO;

using Agent.Common;

namespace Agent.Communication
{
    class HttpsMessengerChannel : WebMessengerChannel
    {
        public HttpsMessengerChannel() : base()
        {
            ProtocolName = "https";
            UpdateUrl();
        }

        /// <summary>
        /// Accepts the server certificate only when validation reported no errors. An untrusted,
        /// mismatched or expired certificate makes the request throw WebException, which Messenger
        /// treats as a connection failure and falls back from.
        /// </summary>
        private static bool OnValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string msgCode = msgUrlMap[msgType];
            string responseData = null;
            // As with HTTP, a null StartUp body returns null without sending, and other null
            // bodies become "{}".
            if (message == null)
            {
                if (msgType == Constants.AgentToServerMsgType.StartUp)
                {
                    Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return responseData;
                }
                else
                {
                    message = new Newtonsoft.Json.Linq.JObject().ToString();
                }       
            }
            try
            {
                string url = serverUrl;

                if (msgCode != null)
                {
                    url += msgCode;

                }

                WebRequest request = WebRequest.Create(url);
                request.Method = "POST";

                byte[] messageData = Encoding.UTF8.GetBytes(message);

                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = messageData.Length;

                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO", "ABCDEF"));

                UpdateHeader(request.Headers);

                // These global settings must be in place before GetRequestStream, where the TLS
                // connection is opened; they are reassigned on every send.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(OnValidateCertificate);
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12); // To solve exception -> System.Net.WebException ::The request was aborted: Could not create SSL/TLS secure channel.
                
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(messageData, 0, messageData.Length);
                requestStream.Close();

                WebResponse webResponse = request.GetResponse();

                // Writes the status text to the console only; a non-success status never reaches
                // this line because GetResponse throws WebException for it.
                Console.WriteLine(msgCode + ", Status : " + ((HttpWebResponse)webResponse).StatusDescription);

                Stream responseStream = webResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);

                responseData = streamReader.ReadToEnd();

                streamReader.Close();
                responseStream.Close();
                webResponse.Close();

            }
            catch (Exception e)
            {
                Agent.Log.Logger.Msgr.ErrorFormat("EXCEPTION :: HttpsMessengerChannel.SendMessage :\n{0}", e);
                throw e;
            }
            return responseData;

        }//End of SendMessage
    }//End of class
}//End of namespace
