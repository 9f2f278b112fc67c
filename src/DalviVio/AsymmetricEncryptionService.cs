/*
 * Encrypts an AES key and IV with an RSA public key read from configuration/configuration.json,
 * writes each result to its own .bin file and moves both into staging/encrypted under the
 * application base directory. EncryptSymObj calls GetPublicKey before any encryption. GetPublicKey
 * logs and returns an empty string when the file or the "public_encryption_key" entry is missing,
 * and that string is still passed on to FromXmlString.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Newtonsoft.Json;
using NLog;
using Newtonsoft.Json.Linq;

namespace DalviVio
{
    class AsymmetricEncryptionService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        public static void EncryptSymObj(System.Security.Cryptography.AesCryptoServiceProvider symObj, string fileName)
        {
            using System.Security.Cryptography.RSACryptoServiceProvider cryptoRSA = new System.Security.Cryptography.RSACryptoServiceProvider();
            byte[] KeyEncripted;

            byte[] IVEncripted;

            // The prefix is added before any path is built, so "data" gives
            // "encrypted_data_encryptedKey.bin" and "encrypted_data_encryptedIV.bin".
            fileName = "encrypted_" + fileName;
            // Récupérer la public key
            string publicEncryptionKey = GetPublicKey();

            cryptoRSA.FromXmlString(publicEncryptionKey);
            // Encrypt the passed byte array and specify OAEP padding.  
            // OAEP padding is only available on Microsoft Windows XP or
            // later.  
            KeyEncripted = cryptoRSA.Encrypt(symObj.Key, true);
            // The key and IV are encrypted separately, each as its own RSA block, and the true
            // argument selects OAEP padding.
            IVEncripted = cryptoRSA.Encrypt(symObj.IV, true);

            // Both files are first written relative to the current working directory and then
            // moved; the overwrite flag on Move replaces earlier files of the same name.
            File.WriteAllBytes(fileName + "_encryptedKey.bin", KeyEncripted);
            File.WriteAllBytes(fileName + "_encryptedIV.bin", IVEncripted);

            // Vérifie l'existence du dossier encrypted
            if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging", "encrypted")))
            {
                // CreateDirectory also creates the parent "staging" folder if it is missing.
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging", "encrypted"));
            }
            File.Move(fileName + "_encryptedKey.bin", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging", "encrypted", fileName + "_encryptedKey.bin"), true);
            File.Move(fileName + "_encryptedIV.bin", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging", "encrypted", fileName + "_encryptedIV.bin"), true);
        }
        static public String GetPublicKey()
        {
            String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration", "configuration.json");
            String Public_Key = "";
            if (File.Exists(path))
            {
                string configContent = File.ReadAllText(path);
                var list_of_keys = JObject.Parse(configContent);
                // A missing entry becomes "" through the null-conditional and null-coalescing
                // operators, and the check below then logs it as not found.
                Public_Key = list_of_keys["public_encryption_key"]?.ToString() ?? "";

                if(Public_Key == "")
                {
                    log.Error("PublicKey not found");
                }
                else
                {
                    log.Debug("PublicKey detected");
                }
            }
            else
            {
                log.Error("No config file found");
            }

            return Public_Key;
        }
    }
}
