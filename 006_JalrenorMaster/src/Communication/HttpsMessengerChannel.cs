/*
 * Posts one JSON message to the server over HTTPS and returns the response body. The request is
 * built the same way as in the HTTP channel: the base URL comes from UpdateUrl in the constructor,
 * the path from msgUrlMap, and the headers from UpdateHeader. Before the body is written, each
 * send sets process-wide ServicePointManager options: the certificate check callback,
 * Expect100Continue and the allowed TLS versions. These options also apply to any other web
 * request the process makes afterwards. Errors are logged and rethrown to the caller.
 */
using System;
using System.Text;

using JalrenorMaster.Log;



using Newtonsoft.Json.Linq;

using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Constants;

using System.Net.Security;

namespace JalrenorMaster.Communication
{
    /// <summary>
    /// MessengerChannel using  Https Protocol
    /// </summary>
    class HttpsMessengerChannel : WebMessengerChannel
    {
        #region Constructor & Private Methods
        public HttpsMessengerChannel()
            : base()
        {
            ProtocolName = "https";

            UpdateUrl();
        }

        /// <summary>
        /// OnValidateCertificate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certification"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        static private bool OnValidateCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when validation reported no problem. A name
            // mismatch or an untrusted chain returns false, and the request then fails with a
            // WebException.
            return sslPolicyErrors == SslPolicyErrors.None;            
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// SendMessage
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        /// <exception cref="System.Exception"></exception>
        public override string SendMessage(AgentToServerMsgType msgType, string message)
        {
            // An unmapped message type throws KeyNotFoundException here, outside the try block, so
            // it is not logged by this method.
            string msgPath = msgUrlMap[msgType];
            string respMsg = null;

            // For SEND_AGENTDATA a null body returns null without sending; for any other type the
            // body becomes "{}".
            if (message == null)
            {
                if (msgType == AgentToServerMsgType.SEND_AGENTDATA)
                {
                    Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return respMsg;
                }
                message = new JObject().ToString();
            }

            try
            {
                string url = serverUrl;
                if (msgPath != null)
                {
                    url = url + msgPath;
                }

                WebRequest request = WebRequest.Create(url); 

                request.Method = "POST";

                byte[] byteArray = Encoding.UTF8.GetBytes(message);

                request.ContentType = "application/json; charset=utf-8";

                request.ContentLength = byteArray.Length;

                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO", "ABCDEF"));

                // Must run before GetRequestStream, after which HttpWebRequest no longer accepts
                // header changes.
                UpdateHeader(request.Headers);

                

                // ServicePointManager is static, so this assignment replaces any callback set
                // elsewhere in the process, and it is set again on every send.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(OnValidateCertificate);

                System.Net.ServicePointManager.Expect100Continue = true;

                // The OR of the flags lets the handshake negotiate TLS 1.0, 1.1 or 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                Stream dataStream = request.GetRequestStream();

                dataStream.Write(byteArray, 0, byteArray.Length);

                dataStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // The status line goes to the console rather than to the log.
                Console.WriteLine(msgPath + ", Status : " + response.StatusDescription);

                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream);

                respMsg = reader.ReadToEnd();

                reader.Close();
                responseStream.Close();

                response.Close();


            }
            catch (Exception exception)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: HttpsMessengerChannel.SendMessage :\n{0}", exception);
                // Rethrown so that Messenger can catch WebException or SocketException and fall
                // back.
                throw exception;
            }

            return respMsg;
        }

        #endregion
    }
}
