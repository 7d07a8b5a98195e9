/*
 * Sends one agent message to the server as a JSON POST over HTTPS and returns the response body as
 * text. Request building and reply reading follow the plain HTTP channel. Before the body is
 * written, it also sets process-wide ServicePointManager options: certificate validation,
 * Expect100Continue and the allowed TLS versions. The base class supplies the URL and the agent
 * identity headers. Failures are logged and rethrown so Messenger can fall back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;

using FileAnalysisAgent.Log;
using Constants;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace FileAnalysisAgent.Communication
{
    class HttpsMessengerChannel : WebMessengerChannel
    {
        public HttpsMessengerChannel()
            : base()
        {
            this.ProtocolName = "https";
            UpdateUrl();
        }

        private static bool OnValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A server certificate is accepted only when the platform reports no SSL policy
            // errors. A name mismatch or an untrusted chain makes the request fail with an
            // exception.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public override string SendMessage(global::Constants.AgentToServerMsgType msgType, string message)
        {
            // This lookup is outside the try block, so a message type missing from the map throws
            // KeyNotFoundException without being logged here.
            string apiUrl = msgUrlMap[msgType];
            string recvMsg = null;

            // A null AGENT_DATA payload returns null and sends nothing. Any other type is sent as
            // the empty JSON object "{}".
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

                WebRequest request = WebRequest.Create(urlStr);
          
                request.Method = "POST";
                byte[] data = Encoding.UTF8.GetBytes(message);
            
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = data.Length;
                // set cookie handler
                ((HttpWebRequest)request).CookieContainer = new System.Net.CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new System.Uri(serverUrl), new System.Net.Cookie("JSESSIONIDSSO", "ABCDEF"));
                UpdateHeader(request.Headers);

                // Setting server security validation callback
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(HttpsMessengerChannel.OnValidateCertificate);
                // These ServicePointManager settings and the callback above are static and
                // process-wide, so they also affect later requests made elsewhere in the process.
                // They are set before GetRequestStream, which is where the connection is opened.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                    |       SecurityProtocolType.Tls11
                                                    |       SecurityProtocolType.Tls12;
                
                // Sending Request
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                
                // Receiving Response
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // The status description goes only to the console, not to the log.
                Console.WriteLine(apiUrl+ ", Status : " + response.StatusDescription);

                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream);
                recvMsg = reader.ReadToEnd();
                reader.Close();
                responseStream.Close();
                response.Close();
            }
            catch (Exception exception)
            {
                Logger.FileAnalysisAgent.ErrorFormat("EXCEPTION :: HttpsMessengerChannel.SendMessage :\n{0}", exception);
                // Rethrowing lets Messenger.SendMessage react by exception type: WebException
                // triggers a fallback and one retry.
                throw exception;
            }

            return recvMsg;
        }
    }
}
