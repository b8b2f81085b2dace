/*
 * Forwards a sign-in callback, whose text arrives as the second command-line argument, to the
 * waiting sign-in process over a named pipe named after that callback's state value.
 */
using Duende.IdentityModel.Client;
using Newtonsoft.Json.Linq;

namespace WlSmartLinkCS {
  public class Callback {

    public string Process(string[] args) {
      if (args.Length < 2) {
        return ""; // illegal args - no auth token can arrive and nobody to send it to
      }

      var url = args[1];

      var response = new AuthorizeResponse(url);
      var name = response.State; //callbackManager key from SignIn class
      var client = new CallbackManagerClient(name);
      client.RunClient(url);
      return name;
    }
  }
}
