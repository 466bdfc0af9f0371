using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace TOTPUtility
{
    /// <summary>
    /// Static helpers for the certificate that wraps the AES key, and for AES and RSA over base64
    /// strings. Failures are mostly written to the console and turned into null or false, so
    /// callers have to check results.
    /// </summary>
    class CryptoWrapper
    {

        /// <summary>
        /// Creates a self-signed certificate and adds it to the current user's personal store. Any
        /// exception is only printed, so a caller must look the certificate up again to learn
        /// whether this worked.
        /// </summary>
        public static void create(string issueStr)
        {
            try
            {
                addCertToStore(CreateSelfSignedCertificate(issueStr),StoreName.My,StoreLocation.CurrentUser);
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// Builds a self-signed certificate through CertEnroll, installs it and returns it reloaded
        /// from PFX bytes. The subject string is encoded as an X.500 name, so it has to be valid
        /// distinguished-name syntax.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            // 50 * 365 days is 18250 days, which ignores leap days, so the end date lands some
            // days short of 50 calendar years.
            TimeSpan expirationDate = new TimeSpan(50 * 365, 0, 0, 0);
            CX500DistinguishedName dn = new CX500DistinguishedName();

            // Fill the distinguished name with information about the certificate
            // owner.
            dn.Encode(subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);

            // Create a new Private Key for the certificate.  This requires
            // certain requirements for CSP (Cryptographic Service Provider)
            // and key length, because we are going to insert it into the Cert
            // Store as well.
            CX509PrivateKey privateKey = new CX509PrivateKey();

            // CSP can be any CSP available in the machine, for the list of all the CSP available,
            // run this command "certutil -csplist" in commandline prompt.
            privateKey.ProviderName = "Microsoft Strong Cryptographic Provider";

            // A 2048 bits key will be used to in the certificate.
            privateKey.Length = 2048;

            // Key exchange is required here because the certificate's RSA key later encrypts and
            // decrypts the AES key rather than signing.
            privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;

            // Prepare the private key for decryption AND key agreement
            privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG |
                                  X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG;

            // The key is kept in the user's context, not the machine's.
            privateKey.MachineContext = false;

            // The private key is exportable, because CreatePFX below exports it into the PFX.
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            // The key is created and persisted in the CSP at this point, before any certificate
            // exists for it.
            privateKey.Create();

            // Use the stronger SHA512 hashing algorithm
            var hashobj = new CObjectId();
            // SHA512 is only the signature hash of the self-signed certificate. It has no part in
            // the TOTP codes.
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                                                ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                                                AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

            // Hold your breath, here comes the Certificate creation
            // First, initialize the CSR using the private key, since the certificate
            // is self-signed we are using the same dn as Subject and Issuer
            var certrequest = new CX509CertificateRequestCertificate();
            // The empty string is the template name, so no enrollment template is used.
            certrequest.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser,
                                                 privateKey, "");
            certrequest.Subject = dn;
            certrequest.Issuer = dn;
            // The start is midnight of the local date, so the certificate is already valid for the
            // whole day it is created.
            certrequest.NotBefore = DateTime.Now.Date;

            // "expirationDate" was set to 50 years, see above
            certrequest.NotAfter = certrequest.NotBefore + expirationDate;

            // Set the algoritm
            certrequest.HashAlgorithm = hashobj;
            // Encode must run before the request is handed to the enrollment object, which reads
            // the encoded form.
            certrequest.Encode();

            // InstallResponse with AllowUntrustedCertificate puts the self-signed certificate into
            // the user store, which an untrusted root would otherwise block.
            var enroll = new CX509Enrollment();
            enroll.InitializeFromRequest(certrequest);

            // a enrollment encoding will be used to create the request from this .NET string
            enroll.CertificateFriendlyName = subjectName;
            var certData = enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // Installation already happens here. Because create then adds the returned certificate
            // too, the same certificate is stored twice, and the lookups below must tolerate
            // duplicates.
            enroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, certData,
                                   EncodingType.XCN_CRYPT_STRING_BASE64, "");

            // Encode the certificate and private key into PFX format
            var pfxData = enroll.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot,
                                           EncodingType.XCN_CRYPT_STRING_BASE64);
            // The PFX uses an empty password. PersistKeySet keeps the imported private key after
            // this object is disposed.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(pfxData), "",
                              X509KeyStorageFlags.PersistKeySet);
            return cert;
        }

        /// <summary>
        /// Removes every certificate whose subject contains the application name. Matches are
        /// collected first because removing from the store while iterating its collection would
        /// change what is being enumerated.
        /// </summary>
        public static void removeCert(StoreName st, StoreLocation sl)
        {
            // Every failure is swallowed, for example a store that does not exist, because
            // OpenExistingOnly refuses to create it.
            try
            {
                X509Store store = new X509Store(st, sl);
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                List<X509Certificate2> tempCerts = new List<X509Certificate2>();
                foreach (X509Certificate2 cert in store.Certificates)
                {

                    if(cert.SubjectName.Name != null)
                    { 
                        // The match is a substring test, so any certificate whose subject contains
                        // this text is removed, not only ones this class created.
                        if(cert.SubjectName.Name.Contains("B-Key Authenticator"))
                        {
                            tempCerts.Add(cert);
                        }
                    }
                    
                }

                foreach(X509Certificate2 cert in tempCerts)
                {
                    store.Remove(cert);
                }

            }
            catch
            { }
        }



        /// <summary>
        /// Returns the last matching certificate in store order, or null if none matches or the
        /// store cannot be opened.
        /// </summary>
        public static X509Certificate2 getCertFromStore(StoreName st, StoreLocation sl)
        {
            try
            {
                X509Store store = new X509Store(st, sl);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2 cert = null;
                foreach (X509Certificate2 c in store.Certificates)
                {
                    if (c.SubjectName.Name != null)
                    {
                        if (c.SubjectName.Name.Contains("B-Key Authenticator"))
                        {
                            cert = c;
                        }
                    }
                }
                return cert;
            }
            catch
            {
                
            }

            return null;
        }

        /// <summary>
        /// Returns false instead of throwing. The store is not closed when Add fails.
        /// </summary>
        public static bool addCertToStore(X509Certificate2 cert, StoreName st, StoreLocation sl)
        {
            try
            {
                X509Store store = new X509Store(st, sl);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Encrypts the UTF-8 text of message with AES-CBC and returns base64, or null on access or
        /// crypto errors. Key and IV are base64. The IV must decode to 16 bytes, and the key to 16,
        /// 24 or 32 bytes.
        /// </summary>
        public static string EncryptAES(string message,string KeyString,string IVString)
        {
            byte[] Key;
            byte[] IV;

            Key = Convert.FromBase64String(KeyString);
            IV = Convert.FromBase64String(IVString);
            // Any other exception is printed and falls through, so this null is returned as well.
            string outStr = null;//Encrypted string to return  


            // Instantiate a new RijndaelManaged object to perform string symmetric encryption  
            RijndaelManaged rjndl = new RijndaelManaged() { Key = Key, IV = IV, Mode = CipherMode.CBC };
            try
            {
                MemoryStream msEncrypt = new MemoryStream(); 
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, rjndl.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(message);
                        // Closing the writer flushes the final padded block into the memory
                        // stream. ToArray below would miss it without this.
                        swEncrypt.Close();
                    }
             
                    csEncrypt.Close();
                }

                // ToArray still works after the stream is closed, which the nested Close calls
                // have already done.
                outStr = Convert.ToBase64String(msEncrypt.ToArray());
                msEncrypt.Close();

            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("A file error occurred: {0}", e.Message);
                return null;
            }
            
            catch (CryptographicException e)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
            
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: {0}", e.Message);
            }
            finally
            {
                // Set the RijndaelManaged object to null  
                rjndl.Clear();
            }

            return outStr;

        }

        /// <summary>
        /// Reverses EncryptAES. A wrong key or IV usually raises a padding CryptographicException,
        /// which gives null. Bad base64 throws a FormatException to the caller.
        /// </summary>
        public static string DecryptAES(string cipherData, string keyString, string ivString)
        {
            Byte[] Key = Convert.FromBase64String(keyString);
            Byte[] IV = Convert.FromBase64String(ivString);

            // Instantiate a new RijndaelManaged object to perform string decryption  
            try
            {
                using (RijndaelManaged rjndl = new RijndaelManaged() { Key = Key, IV = IV, Mode = CipherMode.CBC })
                {
                    using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherData)))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, rjndl.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                return srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
        }


        /// <summary>
        /// Returns null on CryptographicException, for example when the data is too long for the
        /// key and padding. With OAEP and a 2048-bit key, at most 214 bytes fit.
        /// </summary>
        public static byte[] RSAEncrypt(byte[] byteEncrypt, RSAParameters RSAInfo, bool isOAEP)
        {
            try
            {
                byte[] encryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {

                    //Import the RSA Key information. This only needs
                    //toinclude the public key information.
                    RSA.ImportParameters(RSAInfo);

                    //Encrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.  
                    encryptedData = RSA.Encrypt(byteEncrypt, isOAEP);
                }
                return encryptedData;
            }
            //Catch and display a CryptographicException  
            //to the console.
            catch (CryptographicException e)
            {
                Console.WriteLine(e.Message);

                return null;
            }

        }

        /// <summary>
        /// Returns null on failure. RSAInfo must contain the private parameters.
        /// </summary>
        public static byte[] RSADecrypt(byte[] byteDecrypt, RSAParameters RSAInfo, bool isOAEP)
        {
            try
            {
                byte[] decryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    //Import the RSA Key information. This needs
                    //to include the private key information.
                    RSA.ImportParameters(RSAInfo);

                    //Decrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.  
                    decryptedData = RSA.Decrypt(byteDecrypt, isOAEP);
                }
                return decryptedData;
            }
            //Catch and display a CryptographicException  
            //to the console.
            catch (CryptographicException e)
            {
                Console.WriteLine(e.ToString());

                return null;
            }

        }

    }



}
