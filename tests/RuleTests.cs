/*
 * The rules and error paths that the tests in JobTests.cs rest on.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using WlSmartLinkCS;
using Xunit;

namespace Tests {
  /// <summary>
  /// Checks the page states, the radio-list parsing and the reconnect preconditions.
  /// </summary>
  public class RuleTests {
    /// <summary>
    /// Blocks on the async calls, asserts the status (200 by default) and returns the body.
    /// </summary>
    static string Get(HttpClient client, string url, HttpStatusCode status = HttpStatusCode.OK) {
      var response = client.GetAsync(url).Result;
      Assert.Equal(status, response.StatusCode);
      return response.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void StatusPagesFollowSignInState() {
      // With 1 as the second argument, the footer gains the radio hint once sign-in is done. The
      // block below uses 0 and shows that the footer then never gains it.
      using (var http = new Auth0Http("https://provider.test/authorize?state=s", 1))
      using (var client = new HttpClient()) {
        http.Start();
        string root = http.BrowserUrl;
        // The root URL is cut at its last '/' so that the sibling pages /header and /footer can be
        // addressed.
        string site = root.Substring(0, root.LastIndexOf('/'));
        // The root page carries the authorize URL in a single-quoted src attribute.
        Assert.Contains("src='https://provider.test/authorize?state=s'", Get(client, root));
        Get(client, site + "/other", HttpStatusCode.NotFound);
        Assert.Contains("Enter your", Get(client, site + "/header"));
        Assert.DoesNotContain("radio selections", Get(client, site + "/footer"));

        // The length counts the bytes of the UTF-8 body, not its characters.
        http.SigninFailed = "\u00c9chec de connexion \u2014 r\u00e9essayez";
        // The text has three non-ASCII characters, so its UTF-8 byte count exceeds its character
        // count. Finding the closing tags shows that the body was not cut short.
        Assert.Contains("\u00c9chec de connexion \u2014 r\u00e9essayez</body></html>", Get(client, site + "/header"));
        // Marking sign-in done switches the header to completion and adds the footer's radio hint.
        http.SetSigninDone();
        Assert.Contains("Login complete", Get(client, site + "/header"));
        Assert.Contains("radio selections", Get(client, site + "/footer"));
      }
      using (var http = new Auth0Http("https://provider.test/authorize", 0))
      using (var client = new HttpClient()) {
        http.Start();
        string root = http.BrowserUrl;
        http.SetSigninDone();
        Assert.DoesNotContain("radio selections", Get(client, root.Substring(0, root.LastIndexOf('/')) + "/footer"));
      }
    }

    [Fact]
    public void RadioListPortChoiceAndIndex() {
      var link = new SmartLinkClient();
      // NumberOfRadios is -1 until any radio list line has been parsed.
      Assert.Equal(-1, link.NumberOfRadios());
      // ParseCommand is private, so it is reached by reflection and fed raw "radio list" lines.
      var parse = typeof(SmartLinkClient).GetMethod("ParseCommand", BindingFlags.NonPublic | BindingFlags.Instance);
      const string closed = " public_ip=192.0.2.1 public_tls_port=-1 public_udp_port=-1 upnp_supported=0" +
        " public_upnp_tls_port=-1 public_upnp_udp_port=-1 version=1";
      parse.Invoke(link, new object[] { "radio list serial=A radio_name=First" + closed });
      parse.Invoke(link, new object[] { "radio list serial=B radio_name=Second" + closed });
      // A repeated serial replaces its entry rather than adding a radio.
      parse.Invoke(link, new object[] { "radio list serial=A radio_name=Renamed" + closed });
      Assert.Equal(2, link.NumberOfRadios());

      // The replaced entry keeps index 0 and takes the new name.
      link.GetRadioInfo(0, out string name, out string sn, out _, out _, out _, out string port, out string udpPort, out _);
      Assert.Equal(new[] { "A", "Renamed", "-1", "-1" }, new[] { sn, name, port, udpPort });
      // Index 2 is out of range here, and every out value comes back null without an exception.
      link.GetRadioInfo(2, out name, out sn, out _, out _, out _, out port, out udpPort, out _);
      Assert.Equal(new string[] { null, null, null, null }, new[] { sn, name, port, udpPort });

      // Empty plain ports count as unset, so the UPnP ports are chosen.
      parse.Invoke(link, new object[] { "radio list serial=C public_tls_port= public_udp_port= upnp_supported=1" +
        " public_upnp_tls_port=21000 public_upnp_udp_port=22000" });
      // Serial C was added third, so index 2 is now valid.
      link.GetRadioInfo(2, out _, out _, out _, out _, out _, out port, out udpPort, out _);
      Assert.Equal(new[] { "21000", "22000" }, new[] { port, udpPort });
    }

    [Fact]
    public void ReconnectNeedsRefreshTokenAndEndsOnNetworkError() {
      using (var signIn = new SignIn()) {
        // Without a refresh token no reconnect starts, and the method returns false.
        Assert.False(signIn.StartRadioReconnect("1001-2002-3003-4004"));
        Assert.False(signIn.RefreshInProgress);
      }
      // A proxy that refuses the connection makes the delegation request fail.
      string proxy = Environment.GetEnvironmentVariable("https_proxy");
      Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
      try {
        using (var signIn = new SignIn()) {
          // A refresh token is set by reflection, since none exists without a real sign-in.
          typeof(SignIn).GetField("m_refreshToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(signIn, "refresh");
          Assert.True(signIn.StartRadioReconnect("1001-2002-3003-4004"));
          // RefreshInProgress must fall back to false within about 5 s once the request fails.
          for (int i = 0; i < 50 && signIn.RefreshInProgress; ++i) Thread.Sleep(100);
          Assert.False(signIn.RefreshInProgress);
        }
      } finally {
        // Restores the process-wide variable even when an assert fails.
        Environment.SetEnvironmentVariable("https_proxy", proxy);
      }
    }
  }
}
