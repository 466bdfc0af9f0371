/*
 * Saves and loads the list of TOTPObj entries in HKCU\Software under REG_NAME, encrypted. Each
 * entry becomes its own JSON string, the list becomes a JSON array, and that array is AES-CBC
 * encrypted. The Base64 ciphertext is then Base64-encoded again into the "totpsecrets" value. The
 * AES key is kept in "symsecret", wrapped by RSA-OAEP with the public key of the certificate
 * CryptoWrapper finds in the user's personal store, and "IV" holds the IV from the latest save.
 * initAES writes symsecret, which storeSecrets needs to unwrap with the certificate's private key.
 * If no certificate is found, initAES creates one and drops the stored list and key, because the
 * old key can no longer be unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TOTPUtility
{
    public static class TOTPSecretUtil
    {
        //This is necessary because TOTP.Totp takes an ASCII string or byte[] representing the base32 hash of the secret
        public static string ToBase32String(string str)
        {
            // GetBytes yields the raw UTF-16 code units, so on a little-endian machine "ab"
            // becomes the four bytes 61 00 62 00 before the base32 step.
            return TOTP.Totp.ToBase32String(GetBytes(str));
        }
        /// <summary>
        /// The same text CryptoWrapper matches in certificate subjects, so the registry subkey and
        /// the certificate are found under one name.
        /// </summary>
        private static readonly string REG_NAME = "B-Key Authenticator";

        public static void initAES(string issuer)
        {
            // If Software cannot be opened, the method does nothing at all.
            var reg = Registry.CurrentUser.OpenSubKey("Software", true);
            if (reg != null)
            {

                // CreateSubKey makes sure the subkey exists, and the reopen gives a writable
                // handle to it.
                reg.CreateSubKey(REG_NAME);
                reg = reg.OpenSubKey(REG_NAME, true);

                bool newCert = false;


                if (reg != null)
                {
                    string secretKey = (string)reg.GetValue("symsecret");
                    string secretString = (string)reg.GetValue("totpsecrets");
                    // If several certificates match, CryptoWrapper returns the last one it found.
                    X509Certificate2 cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);
                    if (cert == null)
                    {
                        newCert = true;
                        // create prints and swallows its own errors, so the lookup that follows is
                        // what shows whether a certificate now exists.
                        CryptoWrapper.create(issuer);
                        cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);

                        // wipe out the secret key and secret string if there is not certificate. Not recoverable
                        if (secretString != null)
                        {
                            // The old list was encrypted under a key that only the lost
                            // certificate could unwrap. Any leftover symsecret is overwritten
                            // below, because newCert is true.
                            reg.DeleteValue("totpsecrets");
                            if (secretKey != null)
                            {
                                reg.DeleteValue("symsecret");
                            }
                        }
                    }

                    // A new AES key is made when none is stored or the certificate was just
                    // replaced; the operands are bools, so | gives the same result as ||.
                    if ((secretKey == null) | newCert)
                    {
                        if (secretString != null)
                        {
                            // The false argument means a value that is already gone is not an
                            // error. Any list stored under a previous key is dropped here.
                            reg.DeleteValue("totpsecrets", false);
                        }

                        using (RijndaelManaged aesManaged = new RijndaelManaged())
                        {
                            // RijndaelManaged defaults to a 256-bit key, so 32 random bytes are
                            // wrapped.
                            aesManaged.GenerateKey();
                            byte[] key = aesManaged.Key;
                            string keyString;
                            using (RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)cert.PublicKey.Key)
                            {
                                // The true argument selects OAEP padding, the same padding the
                                // decrypt paths use with the private key.
                                keyString = Convert.ToBase64String(publicKey.Encrypt(key, true));
                            }
                            reg.SetValue("symsecret", keyString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every certificate whose subject contains the shared name, then the whole
        /// registry subkey, so the next initAES starts from nothing.
        /// </summary>
        public static void cleanPRILAFENData(string issuer)
        {
            CryptoWrapper.removeCert(StoreName.My, StoreLocation.CurrentUser);

            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software", true);
            if (key != null)
            {
               // The false argument keeps a missing subkey from throwing.
               key.DeleteSubKey(REG_NAME, false);
            }
        }

        private static string decryptSecretList(string secretListEnc, string issuer)
        {
            var reg = Registry.CurrentUser.OpenSubKey("Software", true);
            if(reg != null)
            { 
                reg.CreateSubKey(REG_NAME);
            }
            // The null-conditional chain lets a missing Software key reach this point, leaving
            // symKeyString and IV null.
            reg = reg?.OpenSubKey(REG_NAME, true);
            X509Certificate2 cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);
            //If the program reaches a point where the certificate is gone, other data it is useless so make a new one
            if (cert == null)
            {
                // A certificate made here cannot unwrap the stored symsecret, so the decryption
                // below cannot recover the old list.
                CryptoWrapper.create(issuer);
                cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);

            }
            string symKeyString = (string)reg?.GetValue("symsecret");
            string decryptString = "";
            string IV = (string)reg?.GetValue("IV");

            if (symKeyString != null)
            {
                Byte[] symKeyArray = Convert.FromBase64String(symKeyString);
    
                // The unwrapped key is Base64-encoded again, because DecryptAES takes its key and
                // IV as Base64 strings.
                using (RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey)
                {
                    decryptString = Convert.ToBase64String(privateKey.Decrypt(symKeyArray, true));
                }
            }

            // DecryptAES returns null after a CryptographicException, for example when "IV" no
            // longer matches this ciphertext.
            return CryptoWrapper.DecryptAES(secretListEnc,decryptString,IV);
        }

        /// <summary>
        /// Unwraps the stored AES key and encrypts the list under a new IV. That IV is written to
        /// "IV" before returning, so the ciphertext storeSecrets saves must go with it.
        /// </summary>
        private static string encryptSecretList(string secretList, string issuer)
        {
            var reg = Registry.CurrentUser.OpenSubKey("Software", true);
            if (reg != null)
            {
                
                reg.CreateSubKey(REG_NAME);
                reg = reg.OpenSubKey(REG_NAME, true);
                X509Certificate2 cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);

                //If the program reaches a point where the certificate is gone, other data it is useless so make a new one
                if (cert == null)
                {
                    CryptoWrapper.create(issuer);
                    cert = CryptoWrapper.getCertFromStore(StoreName.My, StoreLocation.CurrentUser);

                }

                string symKeyString = (string)reg?.GetValue("symsecret");
                string decryptString = null;
                string cipherString;
                string randIVString;

                if (symKeyString != null)
                {
                    byte[] symKeyArray = Convert.FromBase64String(symKeyString);
                    using (RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey)
                    {
                        decryptString = Convert.ToBase64String(privateKey.Decrypt(symKeyArray, true));                        
                    }
                }

                // The instance is only used to draw a random IV, 16 bytes with the default 128-bit
                // block.
                using (RijndaelManaged rng = new RijndaelManaged())
                {
                    rng.GenerateIV();

                    randIVString = Convert.ToBase64String(rng.IV);

                    cipherString = CryptoWrapper.EncryptAES(secretList, decryptString,randIVString);
                }

                if (reg != null)
                {
                    reg.SetValue("IV", randIVString);
                    
                    return cipherString;
                }             
                
                

                
            }
            
            // Reached only when Software cannot be opened.
            return null;
        }

        public static List<TOTPObj> fetchSecrets(string issuer)
        {
            List<TOTPObj> secretList = new List<TOTPObj>();

            RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software", true);
            if (reg != null)
            {
                reg.CreateSubKey(REG_NAME);
                reg = reg.OpenSubKey(REG_NAME, true);

                // Absent until the first storeSecrets call, which leaves an empty list.
                string keySecretBase64 = (string)reg?.GetValue("totpsecrets");

                if (keySecretBase64 == null)
                {
                    return secretList;
                }

                // This undoes the outer Base64Encode from storeSecrets, giving back the Base64 AES
                // ciphertext.
                string dec = Base64Decode(keySecretBase64);
                string jsonSecrets = decryptSecretList(dec, issuer);
                var jSecretList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(jsonSecrets);

                foreach (string s in jSecretList)
                {
                    // Entries go through the JSON constructor, so each gets a new ID and valid
                    // stays false.
                    secretList.Add(new TOTPObj(s));
                }
            }
            
            return secretList;
        }

        public static void storeSecrets(List<TOTPObj> secrets, string issuer)
        {
            
            List<string> jsonData = new List<string>();
            foreach (TOTPObj o in secrets)
            {
                jsonData.Add(o.toJsonString());
            }

            // The whole list is encrypted as one block and replaces the previous value; nothing is
            // merged.
            string encryptedData = encryptSecretList(Newtonsoft.Json.JsonConvert.SerializeObject(jsonData),issuer);
            // The ciphertext is already Base64, so it is encoded a second time: "QUJD" becomes
            // "UVVKRA==".
            string encryptDataBase64 = Base64Encode(encryptedData);
           
            RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software", true);
            if(reg != null)
            {
                reg.CreateSubKey(REG_NAME);
                reg = reg.OpenSubKey(REG_NAME, true);
                reg?.SetValue("totpsecrets", encryptDataBase64);
            }

            
        }

        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        private static byte[] GetBytes(string str)
        {
            // A char is two bytes, so a three-character string gives six bytes.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }


        /// <summary>
        /// Splits an array into ceil(length/size) chunks where only the last may be shorter. For
        /// length 10 and size 4, the checks at i=0, 1, 2 give chunks of 4, 4 and 2 bytes. An empty
        /// array gives no chunks.
        /// </summary>
        public static byte[][] toChunkedData(this byte[] array, int size)
        {
            bool inLast = false;
            byte[][] outArr = new byte[(int)Math.Ceiling((double)array.Length / (double)size)][];
            int counter = 0;


            for (int i = 0; i < (float)array.Length / (float)size; i++)
            {
                // True only for the last chunk. When length is an exact multiple of size, that
                // chunk is still a full size chunk.
                if (i < (float)array.Length / (float)size && i + 1 >= ((float)array.Length / (float)size))
                {
                    inLast = true;
                    outArr[i] = new byte[array.Length - (size * counter)];
                }
                else
                {
                    outArr[i] = new byte[size];
                }

                for (int j = 0; j < size; j++)
                {
                    // Stops copying into the short last chunk once its remaining length is used
                    // up. counter always equals i here.
                    if (inLast && j == array.Length - (size * counter))
                    {
                        break;
                    }
                    outArr[i][j] = array[i * size + j];
                }
                counter++;
            }
            return outArr;
        }
    }
}
