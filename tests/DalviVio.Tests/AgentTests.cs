/*
 * xUnit tests for ChiffrementService and Agent.Main check decrypted output, sealed key files and
 * the error reports posted to the agent's server. Receive captures the single request a call sends
 * by listening on a free loopback port, and Encrypt builds ciphertext with a given Aes. Tests that
 * need a configuration first write configuration.json under the program's base directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Xunit;

namespace DalviVio
{
    // Tous les tests qui écrivent configuration.json partagent le dossier du programme: une seule classe
    public class AgentTests
    {
        private static readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration", "configuration.json");

        // Démarre un serveur sur 127.0.0.1, lance l'action avec son URL et rend la requête reçue
        private static JObject Receive(Action<string> action)
        {
            // Binding port 0 lets the system choose a free port, which is released at once so
            // HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task<JObject> received = Task.Run(() =>
            {
                // Only the first request is read, and its Authorization header is copied into the
                // JSON body so tests can assert on it with the other fields.
                HttpListenerContext context = listener.GetContext();
                JObject body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                body["Authorization"] = context.Request.Headers["Authorization"];
                context.Response.Close();
                return body;
            });
            action(url);
            // The action has already run synchronously, so if no request arrived within 10 seconds
            // the test fails.
            Assert.True(received.Wait(10000), "no request received");
            JObject request = received.Result;
            listener.Stop();
            return request;
        }

        /// <summary>
        /// Uses the Aes object's own key and IV with its default mode and padding, and returns
        /// Base64 as Dechiffrer takes it.
        /// </summary>
        private static string Encrypt(Aes aes, string text)
        {
            byte[] clear = System.Text.Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(clear, 0, clear.Length));
        }

        [Fact]
        public void Dechiffrer_ReportsErrors()
        {
            Aes symObj = ChiffrementService.GenerateSymObj();
            string key = Convert.ToBase64String(symObj.Key);
            string iv = Convert.ToBase64String(symObj.IV);
            Assert.Null(ChiffrementService.Dechiffrer(Encrypt(symObj, "bonjour"), null, iv, "auth", "http://127.0.0.1:1/", "c", "a"));

            // Starting from an empty string shows that Dechiffrer really returned null for invalid
            // Base64, not that the lambda never ran.
            string result = "";
            JObject request = Receive(url => result = ChiffrementService.Dechiffrer("pas du base64!", key, iv, "auth-key", url, "conn-1", "action-1"));
            Assert.Null(result);
            Assert.StartsWith("Agent error: ", (string)request["message"]);
            Assert.Equal("auth-key", (string)request["Authorization"]);
            Assert.Equal("conn-1", (string)request["connecteurUID"]);
            Assert.Equal("action-1", (string)request["ActionUID"]);
        }

        [Fact]
        public void GetAgentSymKeyAndVector_ReportsMissingKeys()
        {
            File.WriteAllText(configPath, "{}");
            JObject request = Receive(url => ChiffrementService.GetAgentSymKeyAndVector("auth-key", "conn-1", "action-1", url));
            Assert.Contains("not found in configuration.json", (string)request["message"]);
        }

        [Fact]
        public void Main_DecryptPrintsClearText()
        {
            Aes symObj = ChiffrementService.GenerateSymObj();
            File.WriteAllText(configPath, new JObject { ["sym_key"] = Convert.ToBase64String(symObj.Key), ["sym_IV"] = Convert.ToBase64String(symObj.IV) }.ToString());
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            // No listener is set up for this URL, and only the printed line, trimmed of its
            // newline, is checked.
            Agent.Main(new[] { "decrypt", "http://127.0.0.1:1/", "auth", "c", "a", Encrypt(symObj, "texte clair") });
            Console.SetOut(stdout);
            Assert.Equal("texte clair", output.ToString().Trim());
        }

        [Fact]
        public void Main_EncryptKeySealsKeyAndIVInStaging()
        {
            RSA rsa = RSA.Create(2048);
            File.WriteAllText(configPath, new JObject { ["public_encryption_key"] = rsa.ToXmlString(false) }.ToString());
            // A fresh GUID name keeps a run from finding files left by earlier ones.
            string fileName = Guid.NewGuid() + ".txt";
            Agent.Main(new[] { "encrypt-key", fileName });
            // Une nouvelle clé pour le même fichier remplace la précédente dans staging
            Agent.Main(new[] { "encrypt-key", fileName });
            // Nothing may land in the current directory, because the sealed files belong under
            // staging/encrypted in the base directory.
            Assert.False(File.Exists("encrypted_" + fileName + "_encryptedKey.bin"));
            string sealedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging", "encrypted", "encrypted_" + fileName);
            // The RSA private key must open both files with OAEP SHA-1, giving 32 bytes of key, as
            // for AES-256, and 16 bytes of IV.
            Assert.Equal(32, rsa.Decrypt(File.ReadAllBytes(sealedPath + "_encryptedKey.bin"), RSAEncryptionPadding.OaepSHA1).Length);
            Assert.Equal(16, rsa.Decrypt(File.ReadAllBytes(sealedPath + "_encryptedIV.bin"), RSAEncryptionPadding.OaepSHA1).Length);
        }
    }
}
