/*
 * Two channels POST a JSON message to the server and return the response body as a string, one
 * over plain HTTP and one over HTTPS. Each constructor sets ProtocolName first and then calls the
 * inherited UpdateUrl. SendMessage finds the path suffix for the message type in msgUrlMap and
 * appends it to serverUrl. It then writes the UTF-8 body, adds a session cookie scoped to
 * serverUrl plus the headers from UpdateHeader, and reads the whole reply. Any failure is logged
 * and rethrown, so callers see network and status errors as exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Xml.XPath;


using BravaTix.Log;
using BravaTix.Common;

namespace BravaTix.Communication
{
    public class HttpMessengerChannel : WebMessengerChannel
    {
        public HttpMessengerChannel()
        {
            ProtocolName = "http";
            UpdateUrl();
        }

        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string msgUrlValue = msgUrlMap[msgType];
            string returnMessage = null;
            if (message == null)
            {
                // A null heartbeat is logged and returns null without any request being made. Any
                // other message type with null data is sent as an empty JSON object instead.
                if (msgType == Constants.AgentToServerMsgType.HeartbeatMsg)
                {
                    Logger.Endpoint.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return returnMessage;
                }
                else
                    message = (new JObject()).ToString();
            }
            try
            {
                string completeServerUrl = serverUrl;
                // With a null suffix the request goes to serverUrl itself. Otherwise the two
                // strings are joined as they are, with no separator added between them.
                if (msgUrlValue != null)
                {
                    completeServerUrl += msgUrlValue;
                }
                // The casts to HttpWebRequest below rely on the http scheme of serverUrl, for
                // which WebRequest.Create returns an HttpWebRequest.
                WebRequest request = WebRequest.Create(completeServerUrl);
                ((HttpWebRequest) request).ServicePoint.Expect100Continue = false;
                request.Method = "POST";

                // ContentLength must be the byte count, not the character count: "{}" is 2 bytes,
                // but each non-ASCII character takes 2 to 4 bytes in UTF-8.
                byte[] bytedata = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytedata.Length;
                    
                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO",
                    "ABCDEF"));
                // Headers have to be complete before GetRequestStream, because the request headers
                // can no longer change once the body stream is open.
                UpdateHeader(request.Headers);

                Stream requeststream = request.GetRequestStream();
                requeststream.Write(bytedata, 0, bytedata.Length);
                requeststream.Close();

                // GetResponse throws a WebException for error status codes, so those reach the
                // catch below rather than returning a body.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                Stream responsestream = response.GetResponseStream(); // get the remote service's response

                // Rewinding happens only when the stream supports seeking; otherwise reading
                // starts at the current position.
                if (responsestream.CanSeek)
                    responsestream.Seek(0, SeekOrigin.Begin);
                StreamReader sr = new StreamReader(responsestream);
                returnMessage = sr.ReadToEnd(); // read the response

                sr.Close();
                responsestream.Close();
                response.Close();
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: " + "HttpMessengerChannel.SendMessage :{0} \n",e);
                throw e;
            }
            return returnMessage;
        }
    }

    class HttpsMessengerChannel : WebMessengerChannel
    {
        public HttpsMessengerChannel()
        {
            ProtocolName = "https";
            UpdateUrl();
        }

        private static bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chain,
                                                  SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when the platform reported no SSL policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public override string SendMessage(Constants.AgentToServerMsgType msgType, string message)
        {
            string msgUrlValue = msgUrlMap[msgType];
            string returnMessage = null;
            if (message == null)
            {
                if (msgType == Constants.AgentToServerMsgType.HeartbeatMsg)
                {
                    Logger.Endpoint.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return returnMessage;
                }
                else
                    message = (new JObject()).ToString();
            }
            try
            {
                string completeServerUrl = serverUrl;
                if (msgUrlValue != null)
                {
                    completeServerUrl += msgUrlValue;
                }
                WebRequest request = WebRequest.Create(completeServerUrl);
                request.Method = "POST";

                byte[] bytedata = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytedata.Length;
                
                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO",
                    "ABCDEF"));
                UpdateHeader(request.Headers);
                // This callback and the two settings below are static ServicePointManager state.
                // They therefore apply to every later request in the application domain, not only
                // to this one, and are set again on each send.
                ServicePointManager.ServerCertificateValidationCallback = OnValidateCertificate;

                // Unlike the HTTP channel, which turns Expect100Continue off for its own service
                // point only, this turns it on globally.
                ServicePointManager.Expect100Continue = true;
                // Allows TLS 1.0, 1.1 and 1.2 for connections opened after this point, which
                // includes the one GetRequestStream opens next.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                Stream requeststream = request.GetRequestStream();
                requeststream.Write(bytedata, 0, bytedata.Length);
                requeststream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // The message's path suffix and the server's status text are logged for each
                // successful response.
                Logger.Endpoint.InfoFormat("{0}, Status : {1}", msgUrlValue, response.StatusDescription);
                Stream responsestream = response.GetResponseStream(); // get the remote service's response

                StreamReader sr = new StreamReader(responsestream);
                returnMessage = sr.ReadToEnd(); // read the response

                sr.Close();
                responsestream.Close();
                response.Close();
            }
            catch (Exception e)
            {
                Logger.Endpoint.ErrorFormat("EXCEPTION :: " + "HttpsMessengerChannel.SendMessage :\n{0}", e);
                throw e;
            }
            return returnMessage;
        }
    }
} //End of namespace
