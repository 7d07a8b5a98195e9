/*
 * Posts one JSON message to the server over plain HTTP and returns the response body as a string.
 * The constructor builds the base URL once from JalrenorDataStore through the inherited UpdateUrl.
 * Each SendMessage call appends the path for the message type to that URL and adds agent identity
 * headers through UpdateHeader. It then writes the UTF-8 body and reads the whole reply. Failures
 * are logged and rethrown, so Messenger decides whether to retry or fall back.
 */
using System;
using System.Text;

using JalrenorMaster.Log;


using Newtonsoft.Json.Linq;

using System.Net;
using System.IO;
using Constants;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace JalrenorMaster.Communication
{
	/// <summary>
	/// MessengerChannel using Http Protocol
	/// </summary>
	public class HttpMessengerChannel : WebMessengerChannel
	{
        #region Constructor  & Private Methods
        public HttpMessengerChannel() 
            : base()
		{
            // The URL scheme comes from the stored "Protocol" value in UpdateUrl, not from
            // ProtocolName, which is only a label used in logs.
            ProtocolName = "http";

            UpdateUrl();
        }

        #endregion

        #region Interface Implementation

        /// <summary>
	/// SendMessage
	/// </summary>
	/// <param name="msgType"></param>
	/// <param name="message"></param>
	/// <returns></returns>
	/// <exception cref="System.Exception"></exception>
		public override string SendMessage(AgentToServerMsgType msgType, string message)
		{
            // The dictionary indexer throws KeyNotFoundException for a type missing from
            // msgUrlMap, and this line sits outside the try, so that error leaves without being
            // logged here.
            string msgPath = msgUrlMap[msgType];
            string responseMessage = null;

            // A null body for SEND_AGENTDATA returns null without contacting the server; any other
            // type is sent as an empty object, "{}".
            if (message == null)
            {
                if(msgType == AgentToServerMsgType.SEND_AGENTDATA)
                {
                    Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return responseMessage;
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

                ((HttpWebRequest)request).ServicePoint.Expect100Continue = false;
                request.Method = "POST";

                byte[] byteArray = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json; charset=utf-8";
                // The length counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                request.ContentLength = byteArray.Length;

                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO", "ABCDEF"));

                // Headers must be set before GetRequestStream, because HttpWebRequest rejects
                // header changes once the request stream has been opened.
                UpdateHeader(request.Headers);

                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();




                // GetResponse throws WebException for error status codes as well as for connection
                // failures; both reach the catch below.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();

                if (responseStream.CanSeek)
                    responseStream.Seek(0, SeekOrigin.Begin);


                StreamReader reader = new StreamReader(responseStream);

                responseMessage = reader.ReadToEnd();

                reader.Close();
                responseStream.Close();

                response.Close();
            }
            catch (Exception exception)
            {
                Logger.JalrenorMaster.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage :\n{0}", exception);
                // Rethrown after logging so that Messenger sees WebException or SocketException
                // and can switch channel.
                throw exception;
            }

            return responseMessage;
        }
        #endregion
    }
}
