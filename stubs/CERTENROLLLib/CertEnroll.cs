// Stand-in for Windows' CertEnroll COM library (CERTENROLLLib), which machines without Windows
// lack. It holds only what CryptoWrapper.CreateSelfSignedCertificate uses, and does the work with
// Mono's Mono.Security: X509CertificateBuilder signs the certificate, PKCS12 makes the PFX, and
// X509StoreManager keeps the certificate with its private key in the user's personal store.
using System;
using System.Security.Cryptography;
using Mono.Security.X509;

namespace CERTENROLLLib
{
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }

    public enum X509KeySpec { XCN_AT_KEYEXCHANGE }

    [Flags]
    public enum X509PrivateKeyUsageFlags
    {
        XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 1,
        XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 2
    }

    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE, XCN_NCRYPT_ALLOW_EXPORT_FLAG }

    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID }

    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY }

    public enum AlgorithmFlags { AlgorithmFlagsNone }

    public enum X509CertificateEnrollmentContext { ContextUser }

    public enum EncodingType { XCN_CRYPT_STRING_BASE64 }

    public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate }

    public enum PFXExportOptions { PFXExportChainWithRoot }

    public class CX500DistinguishedName
    {
        internal string Name { get; private set; }

        public void Encode(string strName, X500NameFlags flags)
        {
            Name = strName;
        }
    }

    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public bool MachineContext { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        internal RSA Key { get; private set; }

        /// <summary>
        /// Mono's store loses the private key of a certificate when D, DP, DQ or InverseQ starts
        /// with a zero byte (about one key in 64), so such a key is made again.
        /// </summary>
        public void Create()
        {
            RSAParameters p;
            do
            {
                Key = new RSACryptoServiceProvider(Length);
                p = Key.ExportParameters(true);
            } while (p.D[0] == 0 || p.DP[0] == 0 || p.DQ[0] == 0 || p.InverseQ[0] == 0);
        }
    }

    public class CObjectId
    {
        internal string AlgorithmName { get; private set; }

        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags,
                                                AlgorithmFlags algFlags, string strAlgorithmName)
        {
            AlgorithmName = strAlgorithmName;
        }
    }

    public class CX509CertificateRequestCertificate
    {
        internal CX509PrivateKey PrivateKey { get; private set; }
        internal byte[] RawData { get; private set; }

        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey pPrivateKey,
                                             string strTemplateName)
        {
            PrivateKey = pPrivateKey;
        }

        /// <summary>
        /// Builds the certificate and signs it with its own private key.
        /// </summary>
        public void Encode()
        {
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7F;
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = serial,
                SubjectName = Subject.Name,
                IssuerName = Issuer.Name,
                NotBefore = NotBefore.ToUniversalTime(),
                NotAfter = NotAfter.ToUniversalTime(),
                SubjectPublicKey = PrivateKey.Key,
                Hash = HashAlgorithm.AlgorithmName
            };
            RawData = builder.Sign(PrivateKey.Key);
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate request;

        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate pRequest)
        {
            request = pRequest;
        }

        /// <summary>
        /// The request is self-signed, so it already is the certificate.
        /// </summary>
        public string CreateRequest(EncodingType encoding)
        {
            return Convert.ToBase64String(request.RawData);
        }

        /// <summary>
        /// Puts the certificate, with its private key, into the current user's personal store.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string strResponse,
                                    EncodingType encoding, string strPassword)
        {
            var cert = new X509Certificate(Convert.FromBase64String(strResponse));
            cert.RSA = request.PrivateKey.Key;
            X509StoreManager.CurrentUser.Personal.Import(cert);
        }

        public string CreatePFX(string strPassword, PFXExportOptions exportOptions, EncodingType encoding)
        {
            var pfx = new PKCS12();
            pfx.Password = strPassword;
            pfx.AddCertificate(new X509Certificate(request.RawData));
            pfx.AddPkcs8ShroudedKeyBag(request.PrivateKey.Key);
            return Convert.ToBase64String(pfx.GetBytes());
        }
    }
}
