using Microsoft.Win32;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using TiAgent.Util;

namespace Util.Misc
{
    public class Misc
    {
        public const string HKCU = "HKEY_CURRENT_USER\\Software\\TiAgent";

        static string ReadSetting(string key)
        {
            // Read on every call, from TiAgent.ini beside the exe.
            return new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TiAgent.ini")).IniReadValue("server", key);
        }

        public static string GetUrl()
        {
            return ReadSetting("url");
        }

        public static string GetAuthString()
        {
            // The leading '&' makes this a suffix for a form body that already holds a field, as
            // PublishRemoteConfirm uses it.
            return "&token=" + ReadSetting("token");
        }

        public static string GetUserId()
        {
            // Null when the key or the id value is missing, so callers must expect no stored user.
            return Registry.GetValue(HKCU, "id", null)?.ToString();
        }

        public static string GetUserUuid()
        {
            return Registry.GetValue(HKCU, "uuid", null)?.ToString();
        }

        public static void IgnoreSSLToXp()
        {
            // Windows XP (NT 5.x) lacks the server certificate's chain, so its certificate is accepted.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5)
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            }
        }

        public static void PublishRemoteConfirm(string message)
        {
            Log.Debug("[REMOTO] Enviando resposta do acesso remoto: " + message);

            // The callback set there is process-wide and stays for every later request.
            IgnoreSSLToXp();

            try
            {
                using (WebClient client = new WebClient())
                {
                    // An empty WebProxy sends the request direct, bypassing the system proxy.
                    client.Proxy = new WebProxy();
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.UploadString(GetUrl() + "/remote_access/confirm.json", message + GetAuthString());
                }
            }
            catch (Exception ee)
            {
                // Failures are only logged; the caller is never told.
                Log.Error("[REMOTO] Erro ao enviar resposta do acesso remoto: " + ee.Message);
            }
        }
    }
}
