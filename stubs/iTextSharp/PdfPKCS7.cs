// Stand-in for iTextSharp 5's PdfPKCS7 (not served here): the members that Core.SignServer calls,
// over iTextSharp.LGPLv2.Core's PdfPkcs7. Both the attribute bytes and the encoded PKCS#7 take the
// given signing time, so the attributes hashed before signing are the ones encoded after it.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7
    {
        readonly PdfPkcs7 _pkcs7;

        public PdfPKCS7(ICipherParameters privKey, IList<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            _pkcs7 = new PdfPkcs7(privKey, certChain.ToArray(), null, hashAlgorithm, hasRSAdata);
        }

        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp,
            ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return PdfPkcs7.GetAuthenticatedAttributeBytes(secondDigest, signingTime, ocsp);
        }

        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm)
        {
            _pkcs7.SetExternalDigest(digest, rsaData, digestEncryptionAlgorithm);
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, ITsaClient tsaClient, byte[] ocsp,
            ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return _pkcs7.GetEncodedPkcs7(secondDigest, signingTime, tsaClient, ocsp);
        }
    }

    public static class CertificateInfo
    {
        public static PdfPkcs7.X509Name GetSubjectFields(X509Certificate cert) => PdfPkcs7.GetSubjectFields(cert);
    }
}
