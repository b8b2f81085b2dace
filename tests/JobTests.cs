/*
 * One test for each thing the library offers. Sign-in, the status pages, the radio list, connect and
 * reconnect run the host example once as a process under the stand-ins, as a user does; the
 * callback, the log and shutdown call the library's own classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using Microsoft.Win32;
using WlSmartLinkCS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
  /// <summary>
  /// Class fixture for HostJobTests. Its constructor runs Host.exe once under mono, with no
  /// arguments, so the host takes its sign-in path rather than its callback path. It stores the
  /// combined output, the exit code and the record file's text, and every fact reads these.
  /// </summary>
  public class HostRun {
    public readonly string Output;
    public readonly string Record;
    public readonly int ExitCode;

    public HostRun() {
      // The record is looked for in this working directory, so a fresh GUID-named directory keeps
      // a file from an earlier run from being read.
      string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
      // Host.exe is expected beside the test assembly, and its path is quoted so that spaces in it
      // stay one argument.
      var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(HostRun).Assembly.Location), "Host.exe") + "\"") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir
      };
      using (var host = Process.Start(start)) {
        // ReadToEnd on standard output returns only once the host closes it. Stderr is appended,
        // so Printed searches both streams.
        Output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
        // Allows 90 s, which is more than any single 30-second wait in the host.
        Assert.True(host.WaitForExit(90000), "host still running");
        ExitCode = host.ExitCode;
      }
      // The browser stand-in writes its record once the status frames have changed.
      string record = Path.Combine(dir, "browser-record.txt");
      // Polls up to 100 times at 100 ms, about 10 s. If the file never appears, Record stays empty
      // and the record-based facts fail on their own asserts.
      for (int i = 0; i < 100 && !File.Exists(record); ++i) Thread.Sleep(100);
      Record = File.Exists(record) ? File.ReadAllText(record) : "";
    }

    /// <summary>
    /// Resolves a path from the project root, taken as the parent of the calling source file's
    /// directory, which CallerFilePath supplies at compile time. For example, "stubs/radios.txt"
    /// called from tests/JobTests.cs gives tests/../stubs/radios.txt.
    /// </summary>
    public static string Project(string path, [CallerFilePath] string here = "") {
      return Path.Combine(Path.GetDirectoryName(here), "..", path);
    }
  }

  public class HostJobTests : IClassFixture<HostRun> {
    readonly HostRun m_run;
    public HostJobTests(HostRun run) { m_run = run; }

    /// <summary>
    /// Returns the trimmed text after "label: " on the first matching line. Multiline makes ^ and $
    /// work per line, so Printed("handle") does not match the "new handle: " line.
    /// </summary>
    string Printed(string label) {
      var match = Regex.Match(m_run.Output, "^" + Regex.Escape(label) + ": (.*)$", RegexOptions.Multiline);
      Assert.True(match.Success, label + " missing from:\n" + m_run.Output);
      return match.Groups[1].Value.Trim();
    }

    [Fact]
    public void SignInThroughTheBrowser() {
      Assert.Contains("signed in", m_run.Output);
      // The state in the record must be exactly 22 characters of letters, digits, '-' and '_'.
      Assert.Matches("callback: callback state=[-_A-Za-z0-9]{22}", m_run.Record);
      Assert.Equal(0, m_run.ExitCode);
    }

    [Fact]
    public void StatusPagesShowCompletionAndRadioHint() {
      Assert.Contains("header: Login complete.", m_run.Record);
      Assert.Matches("footer: .*radio selections", m_run.Record);
    }

    [Fact]
    public void RadioListAndApplicationInfo() {
      // Each non-blank line becomes a dictionary of its space-separated key=value words, so every
      // word must contain '='.
      var radios = File.ReadAllLines(HostRun.Project("stubs/radios.txt")).Where(l => l.Trim() != "")
        .Select(l => l.Split(' ').Select(w => w.Split('=')).ToDictionary(p => p[0], p => p[1])).ToList();
      Assert.Equal(radios.Count.ToString(), Printed("radios"));
      for (int i = 0; i < radios.Count; ++i) {
        var r = radios[i];
        // Plain public ports when open, else the UPnP ports.
        string ports = r["public_tls_port"] != "-1"
          ? "port=" + r["public_tls_port"] + " udp_port=" + r["public_udp_port"]
          : "port=" + r["public_upnp_tls_port"] + " udp_port=" + r["public_upnp_udp_port"];
        // The expected text follows the host's own format string field by field, so a change to
        // either breaks this match.
        Assert.Equal(string.Format("serial={0} radio_name={1} model={2} callsign={3} public_ip={4} {5} version={6}",
          r["serial"], r["radio_name"], r["model"], r["callsign"], r["public_ip"], ports, r["version"]), Printed("radio " + i));
      }
      // The reported application IP must be a loopback address.
      Assert.StartsWith("127.", Printed("application ip"));
    }

    [Fact]
    public void ConnectToRadioGivesHandle() {
      // A handle is "0x" followed by eight upper-case hex digits.
      Assert.Matches("^0x[0-9A-F]{8}$", Printed("handle"));
    }

    [Fact]
    public void ReconnectWithRefreshTokenGivesNewHandle() {
      Assert.Matches("^0x[0-9A-F]{8}$", Printed("new handle"));
      Assert.NotEqual(Printed("handle"), Printed("new handle"));
    }
  }

  /// <summary>
  /// Calls library classes directly, without starting the host process.
  /// </summary>
  public class JobTests {
    [Fact]
    public void CallbackForwardsUrlToPipeNamedByState() {
      const string url = "test-scheme://callback#id_token=abc&state=pipe-state-1";
      var received = new ManualResetEvent(false);
      // The server listens under the state name before Process runs, so the forwarded URL has a
      // listener to reach.
      using (var server = new CallbackManagerServer("pipe-state-1")) {
        server.Start(() => received.Set());
        Assert.Equal("pipe-state-1", new Callback().Process(new[] { "host.exe", url }));
        Assert.True(received.WaitOne(5000));
        Assert.Equal(url, server.Result);
      }
      // With no URL argument, Process returns an empty state.
      Assert.Equal("", new Callback().Process(new[] { "host.exe" }));
    }

    [Fact]
    public void LogIsWrittenOnlyWhenRegistryNamesAPath() {
      // The key and value names are read from Logger.cs itself, from its first OpenSubKey(@"...")
      // and GetValue("..."), so the test follows whatever the logger reads.
      string source = File.ReadAllText(HostRun.Project("src/Logger.cs"));
      string keyName = Regex.Match(source, "OpenSubKey\\(@\"([^\"]*)\"").Groups[1].Value;
      string valueName = Regex.Match(source, "GetValue\\(\"([^\"]*)\"").Groups[1].Value;
      // GetTempFileName creates the file, and deleting it leaves a unique path that does not
      // exist, so the file's presence later shows that the logger created it.
      string path = Path.GetTempFileName();
      File.Delete(path);
      using (var key = Registry.CurrentUser.CreateSubKey(keyName)) {
        object before = key.GetValue(valueName);
        try {
          key.SetValue(valueName, path);
          var log = new LogInfo();
          log.Write("first line");
          log.Close();
          string[] lines = File.ReadAllLines(path);
          // The first line must parse as a DateTime, and the second must end with the message
          // after a space.
          Assert.True(DateTime.TryParse(lines[0], out _), lines[0]);
          Assert.EndsWith(" first line", lines[1]);

          File.Delete(path);
          key.DeleteValue(valueName);
          new LogInfo().Write("not written");
          Assert.False(File.Exists(path));
        } finally {
          // Puts back the value that was there before, or removes it if there was none.
          if (before == null) key.DeleteValue(valueName, false); else key.SetValue(valueName, before);
        }
      }
    }

    [Fact]
    public async Task DisposeFreesThePortAndClosesTheLink() {
      var http = new Auth0Http("https://provider.test/authorize", 0);
      http.Start();
      // The listener's port is read back from BrowserUrl, so it can be bound again after Dispose.
      int port = new Uri(http.BrowserUrl).Port;
      // An id token from the provider stand-in, so that the link registers before it is used.
      string provider = Regex.Match(File.ReadAllText(HostRun.Project("src/SignIn.cs")), "https://[^/\"]*/authorize").Value;
      string location;
      using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })) {
        // Redirects are not followed, so the Location header keeps the fragment that
        // AuthorizeResponse parses for the id token.
        location = (await client.GetAsync(provider + "?response_type=token&client_id=c&state=s&redirect_uri=t://cb"))
          .Headers.Location.OriginalString;
      }
      var link = new SmartLinkClient();
      Assert.True(link.Connect(new AuthorizeResponse(location).IdentityToken));
      // Waits up to about 10 s for the radio list, which counts as -1 until it arrives.
      for (int i = 0; i < 100 && link.NumberOfRadios() < 0; ++i) Thread.Sleep(100);
      // A serial that the service does not answer gives no handle once the wait runs out.
      Assert.True(link.StartConnectToRadio("0000-0000-0000-0000"));
      Assert.Null(link.GetConnectedRadioHandle("0000-0000-0000-0000"));

      http.Dispose();
      link.Dispose();
      // Start throws if the port is still held, so binding it proves that Dispose released it.
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      listener.Stop();
      // After Dispose the link refuses to connect.
      Assert.False(link.StartConnectToRadio("0000-0000-0000-0000"));

      // A link that the service closes, here for an unknown token, shuts itself down.
      var refused = new SmartLinkClient();
      Assert.True(refused.Connect("unknown-token"));
      // Polls the private m_shutDown flag for up to about 5 s.
      var shutDown = typeof(SmartLinkClient).GetField("m_shutDown", BindingFlags.NonPublic | BindingFlags.Instance);
      for (int i = 0; i < 50 && !(bool)shutDown.GetValue(refused); ++i) Thread.Sleep(100);
      Assert.False(refused.StartConnectToRadio("0000-0000-0000-0000"));
    }
  }
}
