/*
 * Exchanges JSON over HTTP or HTTPS POST requests with a server at a given IP address: it logs in,
 * checks a session, sends bytes on the serial channel and waits for incoming serial bytes. Every
 * method follows the same steps. It builds an ASCII JSON body, writes it, reads the whole reply
 * and parses it as JSON, and turns any exception into a sentinel result instead of throwing. Login
 * stores the server's session string in the static Form1.SessionId. The other methods send a
 * session string, and any reply with a non-empty errorMessage clears Form1.SessionId.
 * ReceiveSerialData also keeps a cursor in Form1.SubscribeTimestamp, sending it on each call and
 * replacing it with the reply's timestamp.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using ComputerBeacon.Json;
using System.Collections.Concurrent;

namespace CSExample
{
    /// <summary>
    /// Holds no state of its own; all shared state lives in Form1's static fields, so one instance
    /// can serve every call.
    /// </summary>
    class IpBridgeWebRequest
    {
        public IpBridgeWebRequest()
        {

        }

        public string Login(string ip, string username, string password, bool isHttps)
        {
            // The ip value is inserted unchanged, so it may also carry a port.
            String url = isHttps ? "https://" + ip + "/ajax/login" : "http://" + ip + "/ajax/login";
            HttpWebRequest request;
            JsonObject obj;
            byte[] buf;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                // With HTTPS the certificate is accepted only when the platform reports no policy
                // errors; this handler is attached to this request alone.
                request.ServerCertificateValidationCallback += delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                                                                    {
                                                                        return sslPolicyErrors == SslPolicyErrors.None;
                                                                    };
                // The connection is closed after the reply and HTTP/1.0 is used, so each login
                // opens a fresh connection.
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = @"POST";

                obj = new JsonObject();
                obj.Add("username", username);
                obj.Add("password", password);
                buf = Encoding.ASCII.GetBytes(obj.ToString());

                request.ContentType = @"application/json";
                // ContentLength must equal the bytes written below and must be set before the
                // request stream is opened.
                request.ContentLength = buf.Length;

                Stream sendStream = request.GetRequestStream();
                sendStream.Write(buf, 0, buf.Length);
                sendStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                JsonObject niceresponse = new JsonObject(responseString);

                // There is no inner try here, so a reply without an errorMessage key, or one that
                // isn't JSON, goes to the outer catch and yields "ERROR"; the other methods treat
                // a missing errorMessage as success.
                String errorMessage = niceresponse["errorMessage"].ToString();
                if (errorMessage.Length > 0)
                {
                    return errorMessage;
                }
                // The session is handed back only through this static field; the return value just
                // signals success.
                Form1.SessionId = niceresponse["session"].ToString();
                return "OK";
            }
            catch (Exception)
            {
                // Network, TLS, non-success HTTP status and parse failures all collapse into this
                // one string.
                return "ERROR";
            }
        }

        /// <summary>
        /// Returns "OK" when errorMessage is absent or empty. It returns the server's message,
        /// after clearing Form1.SessionId, when one is present, and "ERROR" on any other exception.
        /// </summary>
        public string CheckSession(string ip, String session, bool isHttps)
        {
            String url = isHttps ? "https://" + ip + "/ajax/checkSession" : "http://" + ip + "/ajax/checkSession";
            HttpWebRequest request;
            JsonObject obj;
            byte[] buf;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.ServerCertificateValidationCallback += delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = @"POST";

                obj = new JsonObject();
                obj.Add("session", session);
                buf = Encoding.ASCII.GetBytes(obj.ToString());

                request.ContentType = @"application/json";
                request.ContentLength = buf.Length;

                Stream sendStream = request.GetRequestStream();
                sendStream.Write(buf, 0, buf.Length);
                sendStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                JsonObject niceresponse = new JsonObject(responseString);
                try
                {
                    String errorMessage = niceresponse["errorMessage"].ToString();
                    if (errorMessage.Length > 0)
                    {
                        Form1.SessionId = null;
                        return errorMessage;
                    }
                } 
                catch (Exception)
                {
                    //does not have an errormessage
                    return "OK";
                }
                return "OK";
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        /// <summary>
        /// Drains the queue into one request and reports through len how many bytes it took; the
        /// string result follows the same rules as CheckSession.
        /// </summary>
        public string SendSerialData(string ip, String session, ConcurrentQueue<byte> queue, bool isHttps, out int len)
        {
            String url = isHttps ? "https://" + ip + "/ajax/sendChannelData" : "http://" + ip + "/ajax/sendChannelData";
            HttpWebRequest request;
            JsonObject obj;
            int i, sz;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.ServerCertificateValidationCallback += delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                // Unlike Login and CheckSession, this request asks to keep the connection open.
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = @"POST";


                // Count is read once, so only bytes queued at this moment are sent; bytes enqueued
                // by another thread during the loop wait for the next call.
                sz = queue.Count;
                byte[] data_buf = new byte[sz];
                for (i = 0; i < sz; i++)
                {
                    queue.TryDequeue(out data_buf[i]);
                }
                // With 5 dequeued bytes, len is 5 while data carries 8 Base64 characters; an empty
                // queue sends an empty data string and len is 0.
                len = sz;

                // Base64 keeps arbitrary bytes within the ASCII used to encode the JSON body.
                String str64 = Convert.ToBase64String(data_buf);

                obj = new JsonObject();
                obj.Add("session", session);
                obj.Add("channel", "serial");
                obj.Add("data",str64);
                byte[] obj_buf = Encoding.ASCII.GetBytes(obj.ToString());

                request.ContentType = @"application/json";
                request.ContentLength = obj_buf.Length;

                Stream sendStream = request.GetRequestStream();
                sendStream.Write(obj_buf, 0, obj_buf.Length);
                sendStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                JsonObject niceresponse = new JsonObject(responseString);
                try
                {
                    String errorMessage = niceresponse["errorMessage"].ToString();
                    if (errorMessage.Length > 0)
                    {
                        // len keeps its dequeued count even on this path, because it was set
                        // before the request was sent.
                        Form1.SessionId = null;
                        return errorMessage;
                    }
                }
                catch (Exception)
                {
                    //does not have an errormessage
                    return "OK";
                }
                return "OK";
            }
            catch (Exception)
            {
                // -1 separates a thrown failure from a successful send of zero bytes.
                len = -1;
                return "ERROR";
            }
        }

        /// <summary>
        /// Returns the decoded bytes, which is an empty array when data is empty. It returns null
        /// when the server reports an error or anything throws.
        /// </summary>
        public byte[] ReceiveSerialData(string ip, string session, bool isHttps)
        {
            String url = isHttps ? "https://" + ip + "/ajax/subscribeSerialData" : "http://" + ip + "/ajax/subscribeSerialData";
            HttpWebRequest request;
            JsonObject obj;
            byte[] buf;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.ServerCertificateValidationCallback += delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                                                                {
                                                                    return sslPolicyErrors == SslPolicyErrors.None;
                                                                };
                // Keeps the connection open between repeated receive calls.
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = @"POST";

                obj = new JsonObject();
                obj.Add("session", session);
                // The timeout value is passed to the server as is; this method sets no client-side
                // timeout.
                obj.Add("timeout", 10000);
                // Sends the cursor the previous reply returned, so the server can continue from
                // that point.
                obj.Add("timestamp", Form1.SubscribeTimestamp);
                buf = Encoding.ASCII.GetBytes(obj.ToString());

                request.ContentType = @"application/json";
                request.ContentLength = buf.Length;

                Stream sendStream = request.GetRequestStream();
                sendStream.Write(buf, 0, buf.Length);
                sendStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                JsonObject niceresponse = new JsonObject(responseString);
                try
                {
                    String errorMessage = niceresponse["errorMessage"].ToString();
                    if (errorMessage.Length > 0)
                    {
                        Form1.SessionId = null;
                        // Returning null here matches the exception path. Only this path clears
                        // Form1.SessionId, which lets a caller tell a rejected session from a
                        // transport failure.
                        return null;
                    }
                }
                catch (Exception)
                {
                    //does not have an errormessage
                }
                // The cursor is saved before data is read and decoded. If either step throws, the
                // timestamp has still advanced while the method returns null.
                Form1.SubscribeTimestamp = niceresponse["timestamp"].ToString();
                String dataString64 = niceresponse["data"].ToString();
                byte[] realData = Convert.FromBase64String(dataString64);
                return realData;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
