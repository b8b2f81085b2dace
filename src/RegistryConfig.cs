/*
 * Registers the custom URI scheme for the current user, so that opening "<scheme>://callback#..."
 * starts the program that is running now with that URL as its one argument, which the callback
 * side hands on to the waiting sign-in.
 */
using System;
using Microsoft.Win32;

namespace WlSmartLinkCS {
  internal class RegistryConfig {
    readonly string m_scheme;
    public RegistryConfig(string scheme) { m_scheme = scheme; }
    public void Configure() {
      using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + m_scheme)) {
        key.SetValue("", "URL:" + m_scheme);
        key.SetValue("URL Protocol", "");
        using (var command = key.CreateSubKey(@"shell\open\command")) {
          // Under Mono the first argument is the .exe being run, not the runtime.
          command.SetValue("", "\"" + Environment.GetCommandLineArgs()[0] + "\" \"%1\"");
        }
      }
    }
  }
}
