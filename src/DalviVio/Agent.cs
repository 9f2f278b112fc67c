/*
 * Runs as a command line that either decrypts one text with the agent's symmetric key and IV or
 * generates a new key and has it sealed under a file name, and otherwise prints usage. Problems
 * are reported to the given URL through SendLog, which posts a JSON report and keeps any sending
 * failure in the NLog log.
 */
using System;
using System.Net.Http;
using System.Text;

using NLog;
using Newtonsoft.Json.Linq;

namespace DalviVio
{
    class Agent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        public static void Main(string[] args)
        {
            // Exactly six arguments are needed (verb, URL, auth key, connecteur UID, action UID,
            // text), and any other count falls through to usage.
            if ((args.Length == 6) && (args[0] == "decrypt"))
            {
                // Récupère la clé et le vecteur de l'agent puis déchiffre le texte
                ChiffrementService.SymObj symObj = ChiffrementService.GetAgentSymKeyAndVector(args[2], args[3], args[4], args[1]);
                // If the lookup returns no key object, ?. passes a null key and IV on instead of
                // throwing, and the argument order differs from the lookup call above.
                Console.WriteLine(ChiffrementService.Dechiffrer(args[5], symObj?.SymKey, symObj?.SymIV, args[2], args[1], args[3], args[4]));
            }
            else if ((args.Length == 2) && (args[0] == "encrypt-key"))
            {
                // Génère une nouvelle clé et la scelle dans staging/encrypted
                AsymmetricEncryptionService.EncryptSymObj(ChiffrementService.GenerateSymObj(), args[1]);
            }
            else
            {
                Console.WriteLine("DalviVio decrypt <destination_url> <agent_auth_key> <connecteur_uid> <action_uid> <text>");
                Console.WriteLine("DalviVio encrypt-key <file_name>");
            }
        }
        public static void SendLog(string message, string AgentAuthKey, string destination_url, bool isError, string connecteurUID, string ActionUID)
        {
            // Envoie le log au serveur de l'agent
            try
            {
                JObject content = new JObject
                {
                    ["message"] = message,
                    ["isError"] = isError,
                    ["connecteurUID"] = connecteurUID,
                    ["ActionUID"] = ActionUID
                };
                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, destination_url))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", AgentAuthKey);
                    request.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
                    // A non-2xx answer throws here and, like a network failure, ends up only in
                    // the local log, so callers never see it.
                    client.Send(request).EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while sending log to agent server: " + ex.Message);
            }
        }
    }
}
