/*
 * Runs the sign-in. StartSignIn creates a random state that is both the authorize request's state
 * and the pipe name, starts the pipe server and the local web server, and opens the browser. When
 * the callback process sends back the redirect URI, OnSigninComplete reads the tokens, keeps the
 * refresh token, connects a SmartLinkClient and updates the status frames. Later,
 * StartRadioReconnect trades the refresh token for a new identity token and reconnects to a radio,
 * and callers poll SignInComplete and RefreshInProgress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using System.Diagnostics;
using Duende.IdentityModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using static System.Net.Mime.MediaTypeNames;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Web;

namespace WlSmartLinkCS {
  public class SignIn : IDisposable {
    const string CLIENT_ID = "YOUR_AUTH0_CLIENT_ID";
    const string CustomUriScheme = "SmartLink-WriteLog";
    CallbackManagerServer m_cbManager;
    SmartLinkClient m_smartLink;
    string m_refreshToken;
    bool m_refreshInProgress;
    Auth0Http m_auth0http;

    public void StartSignIn(short needRadioList) {
      // Releases any earlier pipe server, web server and client before new ones are created.
      ShutDown();
      RegistryConfig rc = new RegistryConfig(CustomUriScheme);
      rc.Configure();
      Logger.log.Write("StartSignIn");
      // Base64url text has no '+' or '/', so the value fits both in the URL query and as a pipe
      // name.
      var state = CryptoRandom.CreateUniqueId(16, CryptoRandom.OutputFormat.Base64Url);
      m_cbManager = new CallbackManagerServer(state);
      m_cbManager.Start(OnSigninComplete);

      // response_type=token returns the tokens in the redirect to the custom scheme, and
      // offline_access asks for the refresh token that OnSigninComplete keeps.
      var auth0Url = "https://frtest.auth0.com/authorize?response_type=token&state=" + state +
        "&client_id=" + CLIENT_ID +
       "&scope=" + HttpUtility.UrlEncode("openid offline_access email given_name family_name picture") +
        "&redirect_uri=" + CustomUriScheme + "://callback" +
        "&device=WlFlexDriver";
      m_auth0http = new Auth0Http(auth0Url, needRadioList);
      Logger.log.Write("StartSignIn auth0http Start");
      m_auth0http.Start();
      // BrowserUrl may block up to about two seconds while the server binds a port.
      Process.Start(m_auth0http.BrowserUrl);

    }
    public bool SignInComplete() {
      if (m_cbManager == null)
        return false;
      return m_cbManager.IsCompleted;
    }
    private void ShutDown() {
      if (m_smartLink != null)
        m_smartLink.Dispose();
      if (m_cbManager != null)
        m_cbManager.Dispose();
      if (m_auth0http != null)
        m_auth0http.Dispose();
      m_smartLink = null;
      m_cbManager = null;
    }
    public bool RefreshInProgress { get { return m_refreshInProgress; } }
    /// <summary>
    /// Returns false when there is no refresh token; true means only that the request has started,
    /// with RefreshInProgress cleared later from a continuation.
    /// </summary>
    public bool StartRadioReconnect(string SerialNumber) {
      Logger.log.Write("StartRadioReconnect " + (string.IsNullOrEmpty(m_refreshToken) ? "no refresh token" : "refresh token present"));
      if (!string.IsNullOrEmpty(m_refreshToken)) {
        m_refreshInProgress = true;
        // The old client is dropped first, so GetSmartLink returns null until a new token has been
        // obtained.
        if (m_smartLink != null) m_smartLink.Dispose();
        m_smartLink = null;
        var httpClient = new HttpClient();
        Dictionary<string, string> httpValues = new Dictionary<string, string>();
        httpValues.Add("client_id", CLIENT_ID);
        httpValues.Add("target", CLIENT_ID);
        httpValues.Add("scope", "openid email given_name family_name picture");
        httpValues.Add("refresh_token", m_refreshToken);
        httpValues.Add("grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer");
        httpClient.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
        var content = new StringContent(
          Newtonsoft.Json.JsonConvert.SerializeObject(httpValues), System.Text.Encoding.UTF8, "application/json");
        // Everything after this line runs on thread-pool continuations, not on the caller's
        // thread.
        httpClient.PostAsync("https://frtest.auth0.com/delegation", content).ContinueWith(
          (Task<HttpResponseMessage> requestTask) => {
            Logger.log.Write("StartRadioReconnect PostAsync ContinueWith");
            // A request that failed, for example on a network error, has no response.
            var response = requestTask.Status == TaskStatus.RanToCompletion ? requestTask.Result : null;
            if (response != null && response.IsSuccessStatusCode) {
              response.Content.ReadAsStringAsync().ContinueWith((Task<String> readStr) => {
                Logger.log.Write("StartRadioReconnect ReadAsStringAsync ContinueWith");
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(readStr.Result);
                httpClient.Dispose();
                string idToken;
                if (obj.TryGetValue("id_token", out idToken)) {
                  m_smartLink = new SmartLinkClient();
                  m_smartLink.Connect(idToken, () => {
                    Logger.log.Write("StartRadioReconnect StartConnectToRadio");
                    m_smartLink.StartConnectToRadio(SerialNumber, (serConnected) => {
                      // The flag is cleared when the radio connect reports back, whatever its
                      // outcome.
                      m_refreshInProgress = false;
                    });
                  });
                } else {
                  m_refreshInProgress = false;
                }
              });
            } else {
              httpClient.Dispose();
              m_refreshInProgress = false;
            }
          }
          );
        return true;
      }
      return false;
    }
    public SmartLinkClient GetSmartLink() { return m_smartLink; }
    /// <summary>
    /// Runs on the pipe callback thread; the Result is the full redirect URI, which
    /// AuthorizeResponse parses.
    /// </summary>
    private void OnSigninComplete() {
      Logger.log.Write("OnSigninComplete");
      var response = new AuthorizeResponse(m_cbManager.Result);
      string idToken = response.IdentityToken;
      // With no refresh token in the response, m_refreshToken is null and StartRadioReconnect
      // later returns false.
      response.Values.TryGetValue("refresh_token", out m_refreshToken);
      if (m_smartLink != null) m_smartLink.Dispose();
      m_smartLink = new SmartLinkClient();
      // The outcome picks what the header frame shows on its next one-second refresh.
      if (m_smartLink.Connect(idToken, null))
        m_auth0http.SetSigninDone();
      else
        m_auth0http.SigninFailed = "Connect FAILED to smartlink.flexradio.com. Contact WriteLog technical support for help.";
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        if (disposing) {
          ShutDown();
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
}
