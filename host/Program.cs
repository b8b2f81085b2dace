/*
 * A small host example that does the host program's part. Started with an argument, as the
 * registered URI scheme starts it, it forwards the callback and exits. Started without, it signs
 * in, prints the radios and the application IP, connects to the first radio, reconnects with the
 * refresh token and disposes the sign-in.
 */
using System;
using System.Threading;
using WlSmartLinkCS;

namespace Host {
  static class Program {
    const int WAIT_SECONDS = 30;

    static int Main(string[] args) {
      if (args.Length > 0) {
        Console.WriteLine("callback state=" + new Callback().Process(Environment.GetCommandLineArgs()));
        return 0;
      }
      using (var signIn = new SignIn()) {
        Console.WriteLine("StartSignIn");
        signIn.StartSignIn(1);
        if (!WaitFor("sign-in", signIn.SignInComplete)) return 1;
        Console.WriteLine("signed in");
        // SignInComplete turns true just before the link is made.
        if (!WaitFor("radio list", () => signIn.GetSmartLink() != null && signIn.GetSmartLink().NumberOfRadios() >= 0)) return 1;
        var link = signIn.GetSmartLink();
        short count = link.NumberOfRadios();
        Console.WriteLine("radios: " + count);
        string first = null;
        for (short i = 0; i < count; ++i) {
          link.GetRadioInfo(i, out string name, out string sn, out string model, out string callsign,
            out string ip, out string port, out string udpPort, out string version);
          Console.WriteLine("radio {0}: serial={1} radio_name={2} model={3} callsign={4} public_ip={5} port={6} udp_port={7} version={8}",
            i, sn, name, model, callsign, ip, port, udpPort, version);
          if (first == null) first = sn;
        }
        Console.WriteLine("application ip: " + link.GetApplicationIP());
        if (first == null) {
          Console.WriteLine("no radio to connect to");
          return 1;
        }
        link.StartConnectToRadio(first);
        Console.WriteLine("handle: " + link.GetConnectedRadioHandle(first));

        if (!signIn.StartRadioReconnect(first)) {
          Console.WriteLine("no refresh token");
          return 1;
        }
        if (!WaitFor("reconnect", () => !signIn.RefreshInProgress)) return 1;
        link = signIn.GetSmartLink();
        Console.WriteLine("new handle: " + (link == null ? null : link.GetConnectedRadioHandle(first)));
      }
      Console.WriteLine("disposed");
      return 0;
    }

    static bool WaitFor(string what, Func<bool> done) {
      for (int i = 0; i < WAIT_SECONDS * 10; ++i) {
        if (done()) return true;
        Thread.Sleep(100);
      }
      Console.WriteLine("timed out waiting for " + what);
      return false;
    }
  }
}
