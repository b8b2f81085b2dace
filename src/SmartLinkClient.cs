/*
 * Keeps one TLS connection to the remote-access service open and keeps its state current from a
 * background reader. Connect does the handshake, then starts two threads: a reader, which
 * registers with the sign-in token and splits incoming text into lines for ParseCommand, and a
 * pinger, which writes a line every ten seconds. ParseCommand stores the radio list, the
 * application info and a connection handle for each serial. The public getters read that state
 * under a lock on the instance, because the reader thread writes it at the same time. Connecting
 * to a radio takes two calls in order: StartConnectToRadio sends the request and arms a wait
 * event, then GetConnectedRadioHandle blocks until the answer arrives or five seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WlSmartLinkCS
{
    /// <summary>
    /// All shared state below is guarded by lock(this), because the reader thread and outside
    /// callers touch it concurrently.
    /// </summary>
    public class SmartLinkClient : IDisposable
    {
        internal string HostName { get; set; }
        internal int    HostPort { get; set; }
        /// <summary>
        /// Interval in milliseconds between pings; Ping waits this long on m_pingEvent before each
        /// write.
        /// </summary>
        private const int TCP_KEEPALIVE_PING_MS = 10000;
        private SslStream m_sslStream;
        /// <summary>
        /// Set once by ShutDown and never cleared; both background loops check it to stop.
        /// </summary>
        private bool m_shutDown = false;

        public delegate void OnLinkReady();
        public delegate void OnRadioConnected(string handle);


        /// <summary>
        /// Never reset, so once ShutDown sets it, every later wait in Ping returns at once.
        /// </summary>
        private ManualResetEvent m_pingEvent    = new ManualResetEvent(false);

        /// <summary>
        /// The TLS stream allows one write at a time; the reader, the pinger and callers all write.
        /// </summary>
        private readonly object m_writeLock = new object();

        /// <summary>
        /// Null until the first radio list arrives, which lets NumberOfRadios tell "no list yet"
        /// apart from an empty list.
        /// </summary>
        private List<Dictionary<string, string>> m_radios;
        private Dictionary<string, string> m_appInfo;
        /// <summary>
        /// Maps a radio serial to the handle from the latest connect-ready notice for it.
        /// </summary>
        private Dictionary<string, string> m_connectedRadios = new Dictionary<string, string>();

        OnRadioConnected m_onRadioConnected = null;

        /// <summary>
        /// Non-null only between StartConnectToRadio and the end of the next
        /// GetConnectedRadioHandle wait.
        /// </summary>
        ManualResetEvent connectedEvent     = null;
        int CONNECT_TIME_MSEC = 5000;

        /// <summary>
        /// Command prefixes that ParseCommand matches with StartsWith; the text after each prefix
        /// is parsed as key=value pairs.
        /// </summary>
        const string RadioList     = "radio list";
        const string RadioConnect  = "radio connect_ready";
        const string AppInfo       = "application info";

        /// <summary>
        /// Construction is internal, so only code in this assembly creates clients; host and port
        /// can still be changed before Connect.
        /// </summary>
        internal SmartLinkClient()
        {
            HostName = "smartlink.flexradio.com";
            HostPort = 443;
        }

        /// <summary>
        /// Validate the server cert - accept only when there are no policy errors
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cert"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private static bool ValidateCert( 
            object sender, 
            X509Certificate cert, 
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return (sslPolicyErrors == SslPolicyErrors.None);
        }

        /// <summary>
        /// call the lr callback when the link is operating
        /// </summary>
        /// <param name="idToken"></param>
        /// <param name="lr"></param>
        /// <returns></returns>
        internal bool Connect( string idToken, OnLinkReady lr = null)
        {
            Logger.log.Write($"SmartLinkClient.Connect Host={HostName} Port={HostPort}");

            // The TcpClient constructor resolves and connects synchronously, so this call blocks
            // until the socket is open.
            TcpClient tcpclient = new TcpClient(HostName,HostPort);

            m_sslStream = new SslStream(tcpclient.GetStream(), false, ValidateCert);
            try
            {
                // The handshake uses TLS 1.2 only and checks the certificate name against HostName
                // through ValidateCert; on failure the socket is closed and false is returned
                // before any thread starts.
                m_sslStream.AuthenticateAsClient(HostName,null,SslProtocols.Tls12,false);
            }
            catch( AuthenticationException e )
            {
                tcpclient.Close();
                Logger.log.Write($"SmartLinkClient.Connect AuthenticationException=\"{ e.ToString() }\"");
                return false;
            }
            catch( Exception e )
            {
                tcpclient.Close();
                Logger.log.Write($"SmartLinkClient.Connect Exception=\"{ e.ToString() }\"");
                return false;
            }

            Logger.log.Write("SmartLinkClient Connect Complete");
            // start the reader thread to get commands
            Thread readerThread = new Thread(() => ReaderThread( idToken, lr ) );
            readerThread.Start();

            // The ping thread starts only after a successful handshake, so m_sslStream is always
            // set when it first writes.
            Thread pingThread = new Thread(() => Ping() );
            pingThread.Start();
            return true;            
        }

        /// <summary>
        /// Send a smartlink ping command every now and then
        /// to reset the socket keep alive timer.
        /// </summary>
        private void Ping()
        {
            string s = "ping from client\r\n";
            byte[] msg = Encoding.UTF8.GetBytes( s );
            while (true) 
            {
                // send a message every 10 seconds
                m_pingEvent.WaitOne( TCP_KEEPALIVE_PING_MS);
                // Checked right after waking, so a ShutDown that sets the event ends the loop
                // without sending another ping.
                if( m_shutDown ) { break; }

                try
                {
                    lock( m_writeLock )
                    {
                        m_sslStream.Write(msg);
                        m_sslStream.Flush();
                    }
                } catch( Exception )
                {
                    // Any write failure ends this thread quietly; the reader thread's own failure
                    // is what triggers ShutDown.
                    break;
                }
            }
        }

        /// <summary>
        /// Read messages from the radio
        /// Expect a <cr> or a <cr><lf> to terminate
        /// the string being sent.
        /// </summary>
        /// <param name="idToken"></param>
        /// <param name="lr"></param>
        private void ReaderThread( string idToken, OnLinkReady lr )
        {
            Logger.log.Write("SmartLinkClient.ReaderThread");
            try
            {
                // Registration is the first thing written on the link, before any reply is read.
                string s = "application register name=WlFlexDriver platform=Windows token=" + idToken + "\r\n";
                byte[] msg = Encoding.UTF8.GetBytes(s);
                lock( m_writeLock )
                {
                    m_sslStream.Write(msg);
                    m_sslStream.Flush();
                }

                // One Decoder is kept across reads, so a multi-byte UTF-8 character split between
                // two 256-byte reads still decodes correctly.
                Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
                StringBuilder sb = null;

                while (!m_shutDown)
                {
                    byte[] bytes = new byte[256];
                    int len = m_sslStream.Read(bytes, 0, bytes.Length);
                    // Zero bytes means the service closed the connection.
                    if (len == 0) { ShutDown(); break; }
                    char[] chars = new char[utf8Decoder.GetCharCount(bytes, 0, len)];
                    utf8Decoder.GetChars(bytes, 0, len, chars, 0);
                    foreach (char c in chars)
                    {
                        // Each CR or LF ends a line, and sb is null after a terminator, so
                        // "abc\r\n" gives one command "abc" and the LF alone gives nothing.
                        if (c == '\n' || c == '\r')
                        {
                            // empty line or (carriage return + line feed) 
                            if (sb != null)
                            {
                                string cmd = sb.ToString();
                                Logger.log.Write(new LogInfo.LogFcn(() => $"ReaderThread {cmd}"));

                                ParseCommand(cmd);
                                // The link-ready callback runs once, on this thread, after the
                                // first complete line has been parsed, and is then cleared.
                                if (lr != null)
                                {
                                    lr();
                                    lr = null;
                                }
                            }  // else we have CR following LF - do nothing
                            sb = null;
                        }
                        else
                        {
                            if (sb == null)
                            {
                                sb = new StringBuilder();
                            }
                            sb.Append(c);
                        }
                    }
                }
            }  catch( Exception )
            {
                // the write or other failed - exit the thread
                ShutDown();
            }            
        }

        /// <summary>
        /// Parse the radio given line of text until we find an
        /// "<key>=<value>" particular for the require field.
        /// 
        /// the return value is a list of values for the requested value,
        /// each entry in the list is a collection of <key>-value pairs
        /// for creating  in the radio info object.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="require"></param>
        /// <returns></returns>
        private static List<Dictionary<string, string>> ParseEquals( string s, string require )
        {
            // Only one dictionary, b, is ever filled, so the result holds at most one entry.
            List<Dictionary<string, string>> r = new List<Dictionary<string, string>>();
            Dictionary<string, string> b = null;
            while( s.Any())
            {
                while( s.Any() && (String.IsNullOrWhiteSpace(s.Substring(0,1)) )) s = s.Substring(1);

                int index = s.IndexOf('=');
                if (index >= 0)
                {
                    string key = s.Substring(0, index);
                    // The value runs from after '=' to the first space, or to the end of the
                    // string. Example: "serial=123 model=X" gives serial="123", leaves " model=X",
                    // and then gives model="X".
                    int end = s.IndexOf(' ');
                    if (end < 0) end = s.Length;
                    int valueLen = end - index - 1;
                    // A negative length means a space comes before the '=', as in "foo bar=1"; the
                    // word is skipped and parsing goes on from " bar=1".
                    if( valueLen >= 0 )
                    {
                        if (b == null) b = new Dictionary<string, string>();
                        string value = s.Substring(index + 1, valueLen);
                        b[key] = value;
                        if( key ==  require )
                        {
                            // expand any or-args
                            string[] or = value.Split('|');
                            // For the required key, "A|B" also adds "key-|-0"="A" and
                            // "key-|-1"="B" next to the full value.
                            if( or.Length > 1 )
                            {
                                for( int i = 0; i < or.Length; i++ )
                                {
                                    b[$"{key}-|-{i}"] = or[i];
                                }
                            }
                        }
                    }
                    // When no space is left, end equals the string length, so the substring is
                    // empty and the outer loop ends.
                    if (end > 0) s = s.Substring(end);
                }
                else
                {
                    // A token with no '=' is dropped up to the next space, or the rest of the
                    // string is dropped if no space is left.
                    int end = s.IndexOf(' ');
                    s = (end < 0) ? "" : s.Substring(end);
                }
            }

            // if we see the require parameter, add the collection of name-value pairs
            // for the required value to our results.
            if (b != null && b.ContainsKey(require))
            {
                r.Add(b);
            }
            return r;
        }

        public short NumberOfRadios()
        {
            // -1 means no radio list has been received yet; otherwise the count of radios listed.
            short count = -1;
            lock( this )
            {
                if (m_radios != null)
                {
                    count = (short)m_radios.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// Call smart link service, asking to connect to the indicated radio.
        /// Service will send notification for the connection for
        /// this or a different client, connected to the same account.
        /// </summary>
        /// <param name="sn"></param>
        public bool StartConnectToRadio( string sn, OnRadioConnected rc = null )
        {
            Logger.log.Write("SmartLinkClient StartConnectToRadio");
            ManualResetEvent cm = null;
            lock( this )
            {
                // Dropping the old handle makes sure GetConnectedRadioHandle returns only a handle
                // from a notice that arrives after this request.
                if(m_connectedRadios.ContainsKey(sn)) m_connectedRadios.Remove(sn);
                m_onRadioConnected = rc;
                cm = connectedEvent;
                // A fresh unsignalled event is armed before sending, so a fast reply cannot be
                // missed; the old event is disposed outside the lock.
                connectedEvent = new ManualResetEvent(false);
            }
            if (cm != null) cm.Dispose();

            // send the command to the radio
            if (m_sslStream != null && m_sslStream.CanWrite)
            {
                // Returns true only if the request line was written and flushed; a closed stream
                // or a write error gives false.
                string s = "application connect serial=" + sn + " hole_punch_port=0\r\n";
                byte[] msg = Encoding.UTF8.GetBytes(s);
                try
                {
                    lock( m_writeLock )
                    {
                        m_sslStream.Write(msg);
                        m_sslStream.Flush();
                    }
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Wait for the connected notification from the smart link service
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        public string GetConnectedRadioHandle( string sn)
        {
            ManualResetEvent c = null;
            lock( this )
            {
                c = connectedEvent;
            }
            // With no armed event, either no request is pending or an earlier call already waited,
            // so only the stored handle is checked.
            if( c != null )
            {
                // wait a bit without the lock so we don't lockout the background thread
                bool signalled = c.WaitOne(CONNECT_TIME_MSEC);
                lock(this)
                {
                    // The event is disposed and cleared after one wait, so a second call for the
                    // same request does not wait again.
                    c.Dispose();
                    connectedEvent = null;
                }

                if (!signalled)
                {
                    return null;
                }
            }

            // grab the lock again and see if we have notification
            lock (this)
            {
                // A notice for a different serial also sets the event, so the serial's handle can
                // still be missing here and null is returned.
                if (m_connectedRadios.TryGetValue(sn, out string handle))
                {
                    return handle;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the public_ip value from the last application-info line, or null if none has
        /// arrived.
        /// </summary>
        public string GetApplicationIP()
        {
            string s = null;
            lock( this )
            {
                if( m_appInfo != null)
                {
                    m_appInfo.TryGetValue("public_ip", out s);
                }
            }
            return s;
        }

        /// <summary>
        /// Populate fields with data from the curren radio, if any.
        /// value must be in the range 0 ... (number of radios - 1) as determined by NumberOfRadios
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public void GetRadioInfo(short v, out string name, out string sn, out string model, out string callsign, out string ip, out string port, out string udpPort, out string versionStr)
        {
            name = null;
            sn = null;
            ip = null;
            port = null;
            model = null;
            callsign = null;
            udpPort = null;
            versionStr = null;

            lock( this )
            {
                // The index is bounds-checked against the list; out of range, all outputs stay
                // null.
                if (m_radios != null && m_radios.Count > v)
                {
                    Dictionary<string, string> d = m_radios[v];
                    int noUpnpPort = -1;
                    int noUpnpUdpPort = -1;
                    int upnpPort = -1;
                    int upnpUdpPort = -1;
                    // A port that does not parse, such as an empty value, counts as unset (-1) in the
                    // selection below.
                    if (!int.TryParse(d["public_tls_port"], out noUpnpPort)) { noUpnpPort = -1; }
                    if (!int.TryParse(d["public_udp_port"], out noUpnpUdpPort)) { noUpnpUdpPort = -1; }
                    bool upnpSupported = d["upnp_supported"] == "1";
                    if( upnpSupported )
                    {
                        if (!int.TryParse(d["public_upnp_tls_port"], out upnpPort)) { upnpPort = -1; }
                        if (!int.TryParse(d["public_upnp_udp_port"], out upnpUdpPort)) { upnpUdpPort = -1; }
                    }

                    int targetTcpPort = -1;
                    int targetUdpPort = -1;
                    // The plain public ports win when both are set; otherwise the UPnP ports are
                    // used if upnp_supported is "1". Example: public_tls_port=5000 and
                    // public_udp_port=5001 give port "5000" and udpPort "5001".
                    if (noUpnpPort != -1 && noUpnpUdpPort != -1)
                    {
                        targetTcpPort = noUpnpPort;
                        targetUdpPort = noUpnpUdpPort;
                    }
                    else if(upnpSupported)
                    {
                        targetTcpPort = upnpPort;
                        targetUdpPort = upnpUdpPort;
                    }

                    d.TryGetValue("serial", out sn);
                    d.TryGetValue("radio_name", out name);
                    d.TryGetValue("public_ip", out ip);
                    d.TryGetValue("model", out model);
                    d.TryGetValue("callsign", out callsign);
                    d.TryGetValue("version", out versionStr);
                    // If neither pair was chosen, both ports come back as the string "-1".
                    port = targetTcpPort.ToString();
                    udpPort = targetUdpPort.ToString();
                }
            }
        }

        /// <summary>
        /// Runs on the reader thread for each complete line; lines with no known prefix are
        /// ignored.
        /// </summary>
        private void ParseCommand( string s )
        {
            Logger.log.Write(new LogInfo.LogFcn(() => $"SmartLinkClinet Parse Command {s}"));
            if (s.StartsWith(RadioList))
            {
                s = s.Substring(RadioList.Length);
                List<Dictionary<string, string>> r = ParseEquals(s, "serial");
                lock( this )
                {
                    // Each radio list line carries one radio; a line for a serial already listed
                    // replaces that radio's entry.
                    if (m_radios == null) m_radios = new List<Dictionary<string, string>>();
                    foreach (var radio in r)
                    {
                        int i = m_radios.FindIndex(d => d["serial"] == radio["serial"]);
                        if (i < 0) m_radios.Add(radio); else m_radios[i] = radio;
                    }
                }
            }

            else if (s.StartsWith(RadioConnect))
            {
                s = s.Substring(RadioConnect.Length);
                List<Dictionary<string, string>> r = ParseEquals(s, "handle");
                // A notice counts only if it has both a handle and a serial, since ParseEquals
                // drops pairs that lack the handle.
                if (r.Any() && r[0].ContainsKey("serial"))
                {
                    ManualResetEvent c = null;
                    OnRadioConnected rc = null;
                    string serial = r[0]["serial"];
                    lock( this )
                    {
                        m_connectedRadios[serial] = r[0]["handle"];
                        c = connectedEvent;
                        rc = m_onRadioConnected;
                        // Set under the lock, where GetConnectedRadioHandle disposes the event.
                        if (c != null) c.Set();
                    }
                    // The callback is invoked outside the lock, so a callback that calls back into
                    // this class cannot deadlock with the reader.
                    if (rc != null) rc.Invoke(serial);
                }
            }

            else if (s.StartsWith( AppInfo))
            {
                s = s.Substring(AppInfo.Length);
                List<Dictionary<string, string>> r = ParseEquals(s, "public_ip");
                if (r.Any())
                {
                    lock (this)
                    {
                        m_appInfo = r[0];
                    }
                }
            }
        }
        /// <summary>
        /// Called from Dispose or from a reader failure; it wakes the ping thread and closes the
        /// stream so both background loops stop.
        /// </summary>
        void ShutDown()
        {
            m_shutDown = true;
            // Wakes Ping at once instead of leaving it in up to ten seconds of waiting.
            m_pingEvent.Set();
            if( m_sslStream != null )
            {
                try
                {
                    m_sslStream.Close();
                    m_sslStream.Dispose();
                } catch( Exception ) { }
                m_sslStream = null;
            }
        }

        private bool disposedValue;

        /// <summary>
        /// disposedValue makes repeated Dispose calls harmless; ShutDown runs only on the first
        /// one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ShutDown();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
