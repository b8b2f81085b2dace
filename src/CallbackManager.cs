/*
 * Passes one string from one process to another over a named pipe whose name both sides agree on.
 * The server opens the pipe on its own thread, waits asynchronously for a single connection, reads
 * until the writer closes, stores the text and runs the completion callback once. The client
 * connects, writes its text and closes, and that close is what ends the server's read.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace WlSmartLinkCS {
  internal class CallbackManager {

    protected readonly string _name;

    public CallbackManager(string name) {
      // The name becomes the pipe name on both sides, so it must be identical in both processes.
      _name = name ?? throw new ArgumentNullException(nameof(name));
    }



  }

  internal class CallbackManagerServer : CallbackManager, IDisposable {

    public delegate void OnComplete();

    private string m_result;

    private bool m_active = false;
    private bool m_completed = false;
    private OnComplete m_onComplete;

    private System.Threading.Thread m_thread;
    private NamedPipeServerStream m_serverPipe;
    private IAsyncResult m_beginWait;

    public CallbackManagerServer(string name) : base(name) { }

    /// <summary>
    /// A second Start while one is still waiting returns at once; the callback is cleared after it
    /// fires, so it runs at most once per Start.
    /// </summary>
    public void Start(OnComplete cb) {
      if (m_active)
        return;
      m_active = true;
      m_completed = false;
      m_onComplete = cb;
      m_thread = new System.Threading.Thread(RunServer);
      m_thread.Start();
    }
    private void RunServer() {
      // Any earlier pipe is swapped out under the lock but disposed after the lock is released.
      IDisposable replaceMe = null;
      lock (this) {
        if (m_serverPipe != null)
          replaceMe = m_serverPipe;
        // One instance, inbound only; the Asynchronous option is needed for
        // BeginWaitForConnection.
        m_serverPipe = new System.IO.Pipes.NamedPipeServerStream(_name, PipeDirection.In, 1,
          PipeTransmissionMode.Byte, PipeOptions.Asynchronous
          );
      }
      if (replaceMe != null)
        replaceMe.Dispose();

      m_beginWait = m_serverPipe.BeginWaitForConnection(
        (IAsyncResult ar) => {
          NamedPipeServerStream pipe;
          // Taking the pipe and nulling the field under the lock means either this callback or
          // Cancel owns it; when Cancel has closed the pipe, the callback finds null and skips
          // EndWaitForConnection.
          lock (this) {
            pipe = m_serverPipe;
            m_serverPipe = null;
          }
          if (pipe != null && ar.IsCompleted) {
            pipe.EndWaitForConnection(ar);
            using (var reader = new StreamReader(pipe)) {
              // ReadToEnd returns only after the client closes its end.
              string result = reader.ReadToEnd();

              OnComplete cb = null;
              lock (this) {
                m_result = result;
                m_active = false;
                m_completed = true;
                cb = m_onComplete;
                m_onComplete = null;
              }
              reader.Close();
              Logger.log.Write("CallbackManager Server msg length=" + result.Length);
              // The callback is run outside the lock, after the state shows completion.
              if (cb != null) cb();
            }
          }
          try {
            if (pipe != null) {
              pipe.Close();
              pipe.Dispose();
            }
          } catch (Exception) {
          }
        }
        , this);
    }
    /// <summary>
    /// Closing the waiting pipe completes the pending wait, and the callback then finds no pipe and
    /// does nothing more.
    /// </summary>
    private void Cancel() {
      NamedPipeServerStream pipe;
      System.Threading.Thread th = null;
      lock (this) {
        pipe = m_serverPipe;
        m_serverPipe = null;
        th = m_thread;
        m_thread = null;
      }
      try {
        if (pipe != null) {
          pipe.Close();
          pipe.Dispose();
        }
        if (th != null) {
          th.Abort();
          th.Join();
        }
      } catch (Exception) {
      }
    }
    /// <summary>
    /// Polled by the sign-in side, and set only after the whole message has been read.
    /// </summary>
    public bool IsCompleted { get { return m_completed; } }
    public string Result { get { return m_result; } }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        if (disposing) {
          Cancel();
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
  }

  internal class CallbackManagerClient : CallbackManager {

    public int ClientConnectTimeoutSeconds { get; set; } = 4;

    public CallbackManagerClient(string name) : base(name) { }

    public void RunClient(string args) {
      using (var pipeClient =
        new NamedPipeClientStream(".", _name,
          PipeDirection.Out)) {

        // The 4-second default becomes 4000 ms; Connect throws if no server opens the pipe in that
        // time.
        pipeClient.Connect(ClientConnectTimeoutSeconds * 1000);

        using (var writer = new StreamWriter(pipeClient) { AutoFlush = true }) {
          // Disposing the writer closes the pipe, which is what lets the server's ReadToEnd
          // finish.
          writer.Write(args);
        }

        pipeClient.Close();
      }
    }
  }
}
