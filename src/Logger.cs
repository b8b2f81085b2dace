/*
 * A process-wide log file that is enabled only when a registry value under the current user names
 * a path. The file is overwritten at each start and begins with a timestamp; without the value
 * every write does nothing.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using Microsoft.Win32;

namespace WlSmartLinkCS {
  internal class LogInfo {
    public delegate string LogFcn();
    StreamWriter sw;
    public LogInfo() {
      try {
        var rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SYRETEC\writelog.ini\RIGS");
        if (rk != null) {
          object v = rk.GetValue("FlexSmartLinkLogPath");
          if (v != null) {
            var str = v.ToString();
            if (!string.IsNullOrEmpty(str)) {
              DateTime thisTime = DateTime.Now;
              sw = new StreamWriter(str,
                false
                );
              sw.WriteLine(thisTime.ToString());
            }
          }
        }
      } catch (Exception) {
      }
    }
    public void Write(object s) {
      if (sw == null) return;
      // The lock serializes writes coming from the server, pipe and HTTP threads.
      lock (this) {
        sw.WriteLine(String.Format("{0} {1}", DateTime.Now.ToString(), s.ToString()));
        sw.Flush();
      }
    }
    /// <summary>
    /// The delegate is called only when a file is open, so expensive messages cost nothing when
    /// logging is off.
    /// </summary>
    public void Write(LogFcn f) {
      if (sw == null) return;
      Write(f());
    }
    public void Close() {
      if (sw == null) return;
      sw.Close();
      sw.Dispose();
      sw = null;
    }
  }

  static class Logger {
    public static LogInfo log = new LogInfo();
  }
}
