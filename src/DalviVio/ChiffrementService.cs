using System;
using System.IO;
using System.Security.Cryptography;

using Newtonsoft.Json;
using NLog;
using Newtonsoft.Json.Linq;

namespace DalviVio
{
    class ChiffrementService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        public class SymObj
        {
            public string SymKey { get; set; }
            public string SymIV { get; set; }
        }
        public static string Dechiffrer(string TextADechiffrer, string SymKey, string SymIV, string AgentAuthKey, string destination_url, string connecteurUID, string ActionUID)
        {
            try
            {
                if ((SymKey != null) && (SymIV != null))
                {
                    // Créer une instance d'AES
                    using System.Security.Cryptography.AesCryptoServiceProvider Symobj = GenerateSymObj();

                    // Convert le "VECTOR" rentré en paramètre de la methode en Base64 
                    byte[] IVByteArray = Convert.FromBase64String(SymIV);

                    // Convert la "CLE" rentrée en paramètre de la methode en Base64 
                    byte[] KeyByteArray = Convert.FromBase64String(SymKey);

                    // Défini l'objet de chiffrement AES pour avoir le même "VECTEUR"
                    Symobj.IV = IVByteArray;

                    // Défini l'objet de chiffrement AES pour avoir la même "CLE"
                    Symobj.Key = KeyByteArray;

                    //Création d'un stream memoire pour recevoir les données déchiffrées
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        //Création d'un stream pour faire l'opérattion de déchiffrement
                        using ICryptoTransform decryptor = Symobj.CreateDecryptor();
                        using CryptoStream decStreamObj = new CryptoStream(mStream, decryptor, CryptoStreamMode.Write);

                        //Convertit le texte à déchiffrer en tableau de byte
                        byte[] decoded = Convert.FromBase64String(TextADechiffrer);

                        //Alimente le stream de décryption avec les éléments à déchiffrer et termine le stream
                        decStreamObj.Write(decoded, 0, decoded.Length);
                        decStreamObj.FlushFinalBlock();

                        //Réinitialise la position dans le stream de sortie
                        mStream.Position = 0;

                        StreamReader strReaderObj = new StreamReader(mStream);

                        //Met les données déchiffrées dans une variable
                        String text = strReaderObj.ReadToEnd();
                        strReaderObj.Dispose();
                        return text;
                    }
                }
                else
                {
                    log.Error("Error : agent sym_key or sym_IV is null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error in Chiffrement service: " + ex.Message);
                Agent.SendLog("Agent error: " + ex.Message, AgentAuthKey, destination_url, true, connecteurUID, ActionUID);
                return null;
            }    
        }
        public static System.Security.Cryptography.AesCryptoServiceProvider GenerateSymObj()
        {
            System.Security.Cryptography.AesCryptoServiceProvider Symobj = new System.Security.Cryptography.AesCryptoServiceProvider();

            // Indique la longueur de la "CLE" en Bits
            Symobj.KeySize = 256;

            //Indique la longueur du block en bits (L'AES est un chiffrement par block, pour chiffrer une phrase il faut la découper en paquet de bits de longueur fixe 128 par défaut)
            Symobj.BlockSize = 128;

            //Padding par défaut du block de 128
            Symobj.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            return Symobj;
        }
        public static SymObj GetAgentSymKeyAndVector(string AgentAuthKey, string connecteurUID, string ActionUID, string destination_url)
        {
            //Récupère La configuration du chiffrement à partir du fichier de config 
            try
            {
                String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration", "configuration.json");
                SymObj retour = new SymObj();
                if (File.Exists(path))
                {
                    string configContent = File.ReadAllText(path);
                    var list_of_keys = JObject.Parse(configContent);

                    if ((list_of_keys["sym_key"] != null) && (list_of_keys["sym_IV"] != null))
                    {
                        retour.SymKey = list_of_keys["sym_key"].ToString();
                        retour.SymIV = list_of_keys["sym_IV"].ToString();

                        if ((retour.SymKey == "") || (retour.SymIV == ""))
                        {
                            log.Error("Error: sym_key or sym_IV is null");
                            Agent.SendLog("Error: agent sym_key or sym_IV is null  ", AgentAuthKey, destination_url, true, connecteurUID, ActionUID);
                        }
                        else
                        {
                            log.Debug("Agent sym_key and sym_IV found");
                        }

                    }
                    else
                    {
                        log.Error("Agent sym_key and sym_IV not found");
                        Agent.SendLog("Error: Agent sym_key and sym_IV not found in configuration.json file ", AgentAuthKey, destination_url, true, connecteurUID, ActionUID);
                    }
                }
                else
                {
                    log.Error("Error: config file not found ");
                    Agent.SendLog("Error: config file not found  ", AgentAuthKey, destination_url, true, connecteurUID, ActionUID);
                }
                return retour;
            }
            catch (Exception ex)
            {
                Agent.SendLog("Chiffrement service error:  " + ex.Message, AgentAuthKey, destination_url, false, connecteurUID, ActionUID);
                return null;
            }
        }
    }
}
