/*
 * Registers the Windows user of this machine with the server and keeps the returned id and uuid in
 * the registry. Upsert tries Update when both values are already stored, and falls back to
 * GetOrCreate when either is missing or Update fails. Both requests POST a form-encoded body with
 * the user name plus Misc.GetAuthString, parse the JSON reply and write id and uuid under
 * Misc.HKCU. Errors are logged, not thrown.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Util.Misc;

namespace TiAgent.user
{
    class User
    {
        public static void Upsert()
        {
            // Short-circuit: with id or uuid missing, Update is skipped; otherwise a false from
            // Update triggers GetOrCreate.
            if (!UserDataPresent() || !Update())
            {
                GetOrCreate();
            }
        }

        public static void GetOrCreate()
        {
            Log.Debug("[REGISTRO] Tentando obter as informações do usuário do equipamento");

            Misc.IgnoreSSLToXp();

            String responsestr = "";
            try
            {
                // The name is percent-encoded so that a space or & cannot split the form body ("a
                // b" becomes a%20b).
                String request = "user_name=" + Uri.EscapeDataString(Environment.UserName);
                request += Misc.GetAuthString();
                byte[] send = Encoding.UTF8.GetBytes(request);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Misc.GetUrl() + "/equipment_users/get_or_create.json");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be the UTF-8 byte count, not the string length, because
                // non-ASCII characters take more than one byte.
                req.ContentLength = send.Length;
                // An empty WebProxy has no address, so the request goes straight to the server
                // rather than through a system proxy.
                req.Proxy = new WebProxy();
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(send, 0, send.Length);
                dataStream.Close();
                HttpWebResponse rep = (HttpWebResponse)req.GetResponse();
                Stream dataStreamRes = rep.GetResponseStream();
                StreamReader readerStream = new StreamReader(dataStreamRes);
                responsestr = readerStream.ReadToEnd();
                readerStream.Close();
                // GetResponse already throws a WebException for 4xx and 5xx; this check also turns
                // any other status besides 200, such as 201, into an error.
                if (rep.StatusCode.ToString() != "OK")
                {
                    throw new Exception(rep.StatusCode.ToString() + " " + responsestr);
                }
                // A body that is not a JSON object makes JObject.Parse throw, and the catch logs
                // it like any other failure.
                dynamic json = JObject.Parse(responsestr);

                Registry.SetValue(Misc.HKCU, "id", json.id);
                Registry.SetValue(Misc.HKCU, "uuid", json.uuid);

                Log.Debug("[REGISTRO] Recebido id do equipamento e salvo");
            }
            catch (Exception ee)
            {
                // An error status comes with a response of its own, which holds the connection.
                (ee as WebException)?.Response?.Close();
                Log.Error("[REGISTRO] Erro ao obter informações do usuário do equipamento: " + ee.Message);
            }
        }

        public static bool Update()
        {
            Log.Debug("[REGISTRO] Atualizando as informações do usuário do equipamento");

            // The stored id and uuid are sent as user_id and user_uuid, so without both this
            // returns false and sends no request.
            if (!UserDataPresent())
            {
                Log.Error("[REGISTRO] Não foi possível atualizar as informações do usuário: ID ou UUID não encontrados no registro");
                return false;
            }

            Misc.IgnoreSSLToXp();

            String responsestr = "";
            try
            {
                String request = "user_name=" + Uri.EscapeDataString(Environment.UserName) + "&user_id=" + Misc.GetUserId() + "&user_uuid=" + Misc.GetUserUuid();
                request += Misc.GetAuthString();
                byte[] send = Encoding.UTF8.GetBytes(request);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Misc.GetUrl() + "/equipment_users/update_info.json");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = send.Length;
                req.Proxy = new WebProxy();
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(send, 0, send.Length);
                dataStream.Close();
                HttpWebResponse rep = (HttpWebResponse)req.GetResponse();
                Stream dataStreamRes = rep.GetResponseStream();
                StreamReader readerStream = new StreamReader(dataStreamRes);
                responsestr = readerStream.ReadToEnd();
                readerStream.Close();
                if (rep.StatusCode.ToString() != "OK")
                {
                    throw new Exception(rep.StatusCode.ToString() + " " + responsestr);
                }
                dynamic json = JObject.Parse(responsestr);
                
                // The server's reply replaces the stored pair, so a changed id or uuid takes
                // effect here.
                Registry.SetValue(Misc.HKCU, "id", json.id);
                Registry.SetValue(Misc.HKCU, "uuid", json.uuid);

                Log.Debug("[REGISTRO] Recebido id do usuario e salvo");
            }
            catch (Exception ee)
            {
                // An error status comes with a response of its own, which holds the connection.
                (ee as WebException)?.Response?.Close();
                Log.Error("[REGISTRO] Erro ao obter informações do usuário do equipamento: " + ee.Message);
                // Returning false lets Upsert fall back to GetOrCreate.
                return false;
            }

            return true;
        }

        public static bool UserDataPresent()
        {
            // True only when Misc returns both an id and a uuid; if either is missing, Upsert goes
            // to GetOrCreate.
            return Misc.GetUserId() != null && Misc.GetUserUuid() != null;
        }
    }

}
