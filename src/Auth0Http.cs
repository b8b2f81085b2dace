/*
 * Serves a small HTTP site on the loopback address so the browser shows the identity provider's
 * login page inside a frame, framed above and below by status frames that this class renders.
 * Start spawns a thread that binds the first free port in a fixed range and publishes it through
 * m_port, which BrowserUrl polls. The thread then accepts connections one after another, and each
 * request is parsed and answered on a thread-pool continuation. The sign-in side sets m_signinDone
 * or m_signinFailed from another thread, and the self-refreshing status frames pick up the change
 * on their next request. Dispose sets m_shutDown and stops the listener so the accept thread ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WlSmartLinkCS {
  internal class Auth0Http : IDisposable {
    readonly string m_auth0Url;
    /// <summary>
    /// Any positive value makes the final footer add the hint about repeating the radio setup; zero
    /// or negative adds nothing.
    /// </summary>
    readonly short m_needRadioList;
    /// <summary>
    /// Stays -1 until ThreadHead has finished probing ports, and BrowserUrl treats only a positive
    /// value as ready.
    /// </summary>
    int m_port = -1;
    /// <summary>
    /// Written by the sign-in completion thread and read by connection handlers, so a change shows
    /// only in responses built after it.
    /// </summary>
    bool m_signinDone;
    /// <summary>
    /// Null or empty means the header shows the normal prompt; any other text replaces that prompt
    /// until sign-in is done.
    /// </summary>
    string m_signinFailed;
    Thread m_thread;
    TcpListener m_server;

    // It was way too frustrating all the way to abandon the notion of securely passing data
    // from the auth0 sign in process back to its caller. We are left with this notion of the
    // user having a browser open with the auth0 server providing additional UI. 
    // This class provides a web server on the loopback ip 127.0.0.1 that will replicate
    // the auth0 url with some additional partial html "stuff" at the bottom (link back
    // to the default browser, additional instructions to the user for completion)

    const int PORT_START = 25683;
    /// <summary>
    /// The probe tries the inclusive range 25683 to 25710, which is 28 ports.
    /// </summary>
    const int PORT_LAST = 25710;
    /// <summary>
    /// Serves both as the socket read size and as the longest request line kept.
    /// </summary>
    const int MAX_LINE_LENGTH = 1024;
    bool m_shutDown;
    /// <summary>
    /// The blank line after the length ends the HTTP header block, so this must be the last header
    /// written before the body.
    /// </summary>
    const string HttpContentLengthAndEnd = "Content-Length: {0}\r\n\r\n";
    public Auth0Http(string auth0Url, short needRadioList) { m_auth0Url = auth0Url; m_needRadioList = needRadioList; }
    public void SetSigninDone() { m_signinDone = true; }
    public string SigninFailed { set { m_signinFailed = value; } }
    public void Start() {
      m_thread = new Thread(ThreadHead);
      m_thread.Start();
    }
    /// <summary>
    /// Runs on the dedicated thread; every failure, including the one caused by Dispose stopping
    /// the listener, lands in the outer catch and simply ends the thread.
    /// </summary>
    void ThreadHead() {
      try {
        int PortNumber;
        for (PortNumber = PORT_START; PortNumber <= PORT_LAST; ++PortNumber) {
          try {
            // Check each port for availability. Take the first one available
            m_server = new TcpListener(IPAddress.Parse("127.0.0.1"), PortNumber);
            // If another another program is listening on this port, then it will be WORSE
            // about receiving TCP packets. So we use this Exclusive stuff to deal with that
            m_server.ExclusiveAddressUse = true;
            // Start throws SocketException when the port is already bound, which moves the loop on
            // to the next port.
            m_server.Start();
            break; // success
          } catch (SocketException) {
            // port already in use. Try next
          }
        }
        // After the break, PortNumber is the port that was bound, and BrowserUrl can return only
        // once this is set. With every port taken, m_port stays -1 and BrowserUrl falls back.
        if (PortNumber > PORT_LAST) return;
        m_port = PortNumber;

        while (!m_shutDown) {
          // The continuation does all the reading and writing, while accepter.Wait below waits
          // only for the accept itself; the next accept therefore starts while earlier connections
          // are still being served.
          Task<TcpClient> accepter = m_server.AcceptTcpClientAsync();
          accepter.ContinueWith(
            (tcpTask) => {
              if (tcpTask.IsCompleted) {
                try {
                  // The read loop answers several requests on one kept-alive connection in turn,
                  // until the browser closes it (Read returns 0) or shutdown is requested; the
                  // connection is closed after the loop.
                  NetworkStream stream = tcpTask.Result.GetStream();
                  // A Decoder keeps state between calls, so a UTF-8 character split across two
                  // reads is still decoded correctly.
                  Decoder decoder = Encoding.UTF8.GetDecoder();
                  StringBuilder line = null;
                  byte[] buffer = new byte[MAX_LINE_LENGTH];
                  int NBytesRead;
                  // cr and lf record which line-end character has just been seen, so that a CR LF
                  // or LF CR pair counts as one line end; lastLine records that the previous
                  // character ended a line.
                  bool cr = false;
                  bool lf = false;
                  bool lastLine = false;
                  string url = null;
                  while (!m_shutDown && ((NBytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)) {
                    Char[] chars = new Char[decoder.GetCharCount(buffer, 0, NBytesRead)];
                    decoder.GetChars(buffer, 0, NBytesRead, chars, 0);
                    foreach (char c in chars) {
                      if (m_shutDown) break;
                      // For "GET / HTTP/1.1\r\n" the '\r' is the line end; the following '\n' sees
                      // cr set, so it is not a second end, and it then clears both flags.
                      bool EndOfLine = (c == '\n' && !cr) || (c == '\r' && !lf);
                      if (c == '\n') lf = true;
                      else if (c == '\r') cr = true;
                      if (EndOfLine) {
                        if (line != null) {
                          // Split() with no arguments splits on whitespace, so "GET /header
                          // HTTP/1.1" gives url "/header"; header lines such as "Host: ..." never
                          // start with GET and leave url unchanged.
                          string[] words = line.ToString().Split();
                          if (words.Length > 1 && words[0].ToUpper().Equals("GET")) { url = words[1]; }
                          Logger.log.Write(() => { return String.Format("Auth0Http line {0}", line); });
                          line = null;
                        } else if (lastLine) {
                          if (url != null) {
                            Logger.log.Write(() => { return String.Format("Auth0Http url {0}", url); });
                            // The paths must match exactly, so a path carrying a query string gets
                            // the 404 response.
                            if (url.Equals("/SmartLink-WriteLog"))
                              WriteTwoStreams(stream, SendResponseRoot);
                            else if (url.Equals("/header"))
                              WriteTwoStreams(stream, SendResponseHeader);
                            else if (url.Equals("/footer"))
                              WriteTwoStreams(stream, SendResponseFooter);
                            else
                              WriteTwoStreams(stream, Send404);
                          }
                          // Cleared so that a further blank line without a new GET does not send
                          // the response again.
                          url = null;
                          // a blank line indicates the end of this request
                          // So if we were waiting for it, it is indeed the right time to send a response
                        }
                        lastLine = EndOfLine;
                      } else if (!lf && !cr) {
                        if (line == null) line = new StringBuilder();
                        line.Append(c);
                        // Once a line passes 1024 characters its text is dropped, and collection
                        // restarts with the next character, so only the tail of a very long line
                        // can be examined.
                        if (line.Length > MAX_LINE_LENGTH)
                          line = null;
                        lastLine = EndOfLine;
                      }
                      // Any ordinary character clears both flags; a bare "\n\n" therefore still
                      // counts as two line ends.
                      if (!EndOfLine)
                        cr = lf = false;

                    }
                  } // while receiving bytes from the tcp socket
                } catch (Exception) {
                }
                if (tcpTask.Status == TaskStatus.RanToCompletion) tcpTask.Result.Close();
              } // if tcp task completed
            }
          ); // continuewith
          // When Dispose stops the listener the pending accept faults, Wait throws, and the outer
          // catch ends the thread.
          accepter.Wait();
        } // while not disposed
      } catch (Exception) {
        // any exception means we're done. Thread quits by returning
      }
    }
    /// <summary>
    /// Sends the response to the browser and then, only when logging is enabled, renders the same
    /// response a second time into memory for the log, because the log delegate is evaluated only
    /// when a log file is open.
    /// </summary>
    void WriteTwoStreams(Stream main, HtmlWriter d) {
      d(main);
      Logger.log.Write(new LogInfo.LogFcn(() => {
        using (MemoryStream ms = new MemoryStream()) {
          using (StreamWriter dummy = new StreamWriter(ms)) {
            dummy.WriteLine("Auth0 Response");
            dummy.Flush();
            d(ms);
            ms.Flush();
            // GetBuffer returns the whole internal array, which can be longer than what was
            // written, so the length of the stream bounds the decode.
            string ret = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            dummy.Close();
            ms.Dispose();
            dummy.Dispose();
            return ret;
          }
        }
      }));

    }
    void Send404(Stream stream) {
      Byte[] httpResponse = Encoding.UTF8.GetBytes("HTTP/1.0 404 Not Found\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      // 11 is the byte count of the body that follows: "Not found" is 9 bytes plus 2 for CR LF.
      httpResponse = Encoding.UTF8.GetBytes("Content-Length: 11\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Content-Type: text/html\r\n\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Not found\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
    }
    /// <summary>
    /// Leaves the body open; SendResponseRoot appends the login frame and footer frame from
    /// dynamicTemplate and then closes the page with finishHtml.
    /// </summary>
    const string mainDoc = @"<!DOCTYPE html>
<html lang='en' xmlns='http://www.w3.org/1999/xhtml'>
<head>
    <meta charset='utf-8' />
    <meta http-equiv=""Cache-Control"" content=""no-cache, no-store, must-revalidate"">
    <meta http-equiv=""Pragma"" content=""no-cache"">
    <meta http-equiv=""Expires"" content=""0"">    
    <title>SmartLink WriteLog Login</title>
</head>
<body>
    <div><iframe id='headerFrame' frameborder='0' width='100%' height='40' src='/header' ></iframe></div>
";
    /// <summary>
    /// The refresh meta makes the browser reload this frame every second, which is how the status
    /// frames notice sign-in progress without any script.
    /// </summary>
    const string headerFooterDoc = @"<!DOCTYPE html>
<html lang='en' xmlns='http://www.w3.org/1999/xhtml'>
<head>
    <meta charset='utf-8' http-equiv='refresh' content='1' />
    <meta http-equiv=""Cache-Control"" content=""no-cache, no-store, must-revalidate"">
    <meta http-equiv=""Pragma"" content=""no-cache"">
    <meta http-equiv=""Expires"" content=""0"">    
    <title>SmartLink WriteLog Login Status</title>
</head>
<body>
";
    /// <summary>
    /// Used once sign-in is done, so the frame stops reloading and the final text stays on screen.
    /// </summary>
    const string headerFooterNoRefreshDoc = @"<!DOCTYPE html>
<html lang='en' xmlns='http://www.w3.org/1999/xhtml'>
<head>
    <meta charset='utf-8'/>
    <meta http-equiv=""Cache-Control"" content=""no-cache, no-store, must-revalidate"">
    <meta http-equiv=""Pragma"" content=""no-cache"">
    <meta http-equiv=""Expires"" content=""0"">    
    <title>SmartLink WriteLog Login Final Status</title>
</head>
<body>
";
    /// <summary>
    /// {0} is filled with the provider URL by String.Format; adding a literal brace to this markup
    /// would make Format throw.
    /// </summary>
    const string dynamicTemplate = @"<div><iframe width='100%' height='500' id='Auth0Login' src='{0}'></iframe></div>
<div><iframe id='footerFrame' frameborder='0' width='100%' height='60' src='/footer'></iframe></div>";
    const string notDone = @"Enter your SmartLink login credentials and click Login";
    const string doneString = @"Login complete. You may close this browser window.";
    const string needRadio = @"<h3>Repeat WriteLog's Setup/Ports to see the radio selections</h3>";
    const string finishHtml = @"</body></html>
";
    /// <summary>
    /// Builds the outer page: the status header frame, the identity provider's page in the middle
    /// frame, and the footer frame.
    /// </summary>
    void SendResponseRoot(Stream stream) {
      Byte[] httpResponse = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Server: SmartLink-WriteLog\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Content-Type: text/html\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      StringBuilder html = new StringBuilder();
      html.Append(mainDoc);
      html.Append(String.Format(dynamicTemplate, m_auth0Url));
      html.Append(finishHtml);

      // The body has to be fully built first because its length goes into the header that ends the
      // header block.
      httpResponse = Encoding.UTF8.GetBytes(String.Format(HttpContentLengthAndEnd, html.Length));
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes(html.ToString());
      stream.Write(httpResponse, 0, httpResponse.Length);
    }
    void SendResponseHeader(Stream stream) {
      Byte[] httpResponse = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Server: SmartLink-WriteLog\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Content-Type: text/html\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      // no-store keeps the browser from reusing an old status page when the frame refreshes.
      httpResponse = Encoding.UTF8.GetBytes("Cache-Control: no-store, must-revalidate\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      StringBuilder html = new StringBuilder();
      // Until sign-in is done, the header keeps refreshing and shows either the failure text or
      // the prompt; after that it switches to the non-refreshing page with the completion text.
      if (!m_signinDone) {
        html.Append(headerFooterDoc);
        html.Append(string.IsNullOrEmpty(m_signinFailed) ? notDone : m_signinFailed);
      }
      else {
        html.Append(headerFooterNoRefreshDoc);
        html.Append(doneString);
      }
      html.Append(finishHtml);

      // The failure text may hold non-ASCII characters, so the length counts UTF-8 bytes.
      Byte[] body = Encoding.UTF8.GetBytes(html.ToString());
      httpResponse = Encoding.UTF8.GetBytes(String.Format(HttpContentLengthAndEnd, body.Length));
      stream.Write(httpResponse, 0, httpResponse.Length);
      stream.Write(body, 0, body.Length);
    }
    void SendResponseFooter(Stream stream) {
      Byte[] httpResponse = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Server: SmartLink-WriteLog\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Content-Type: text/html\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes("Cache-Control: no-store, must-revalidate\r\n");
      stream.Write(httpResponse, 0, httpResponse.Length);
      StringBuilder html = new StringBuilder();
      // While sign-in is pending the footer is an empty page that only refreshes; once done it
      // stops refreshing and may add the radio hint.
      if (!m_signinDone) {
        html.Append(headerFooterDoc);
      } else {
        html.Append(headerFooterNoRefreshDoc);
        if (m_needRadioList > 0)
          html.Append(needRadio);
      }
      html.Append(finishHtml);

      httpResponse = Encoding.UTF8.GetBytes(String.Format(HttpContentLengthAndEnd, html.Length));
      stream.Write(httpResponse, 0, httpResponse.Length);
      httpResponse = Encoding.UTF8.GetBytes(html.ToString());
      stream.Write(httpResponse, 0, httpResponse.Length);
    }
    /// <summary>
    /// Blocks the caller until the server thread has bound a port, or until the wait runs out.
    /// </summary>
    public string BrowserUrl {
      get {
        int retries = 200;
        // Starting from 200, the post-decrement test allows 201 passes of 10 ms each, about 2
        // seconds.
        while (retries-- >= 0) { // wait 2 seconds total
          if (m_port > 0)
            return string.Format("http://127.0.0.1:{0}/SmartLink-WriteLog", m_port);
          Thread.Sleep(10);
        }
        return m_auth0Url; // fallback that won't persist the refresh token in this run
      }
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    /// <summary>
    /// Order matters: m_shutDown makes the connection loops stop reading, Stop makes the pending
    /// accept fail so the thread leaves its loop, and only then does Join return instead of
    /// blocking.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        if (disposing) {
          m_shutDown = true;
          if (m_server != null)
            m_server.Stop();
          m_server = null;
          if (m_thread != null) {
            m_thread.Join();
            m_thread = null;
          }
        }

        disposedValue = true;
      }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose() {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
    }
    #endregion
    /// <summary>
    /// Writes one complete HTTP response, status line through body, to the given stream.
    /// </summary>
    delegate void HtmlWriter(Stream s);
  }
}
