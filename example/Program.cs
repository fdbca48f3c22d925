using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.LibPdf;
using Core.SignServer.Util;
using EasyHRMSigningToolSocket.IVAN;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// Signs the PDF named in a document.json with a PFX certificate: in one step, or with "remote"
    /// in the two steps of the signing tool (hash, then the tool's signature inserted).
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example.exe <document.json> <certificate.pfx> <password> [remote]");
                return 1;
            }
            try
            {
                var doc = JsonConvert.DeserializeObject<ChungTuDinhKem>(File.ReadAllText(args[0]));
                var cert = new X509Certificate2(args[1], args[2]);
                new CertificateChecker(cert).CheckDate(DateTime.Now);

                if (args.Length > 3 && args[3] == "remote")
                {
                    var hash = PdfSigner.SignToolDefaultLocation(doc.DuongDan, Convert.ToBase64String(cert.RawData),
                        doc.MaSoThue, doc.TenCongTy);
                    // The signing tool's part: sign the hash with the certificate's private key.
                    byte[] signature = cert.GetRSAPrivateKey().SignHash(Convert.FromBase64String(hash.HashValue),
                        new HashAlgorithmName(hash.HashAlgorithm), RSASignaturePadding.Pkcs1);
                    PdfSigner.InsertSignature(hash.RandomID, signature).SaveToDisk(hash.FilePath);
                }
                else
                {
                    PdfSigner.SignDefaultLocation(doc.DuongDan, cert, doc.MaSoThue, doc.TenCongTy);
                }
                Console.WriteLine($"Signed field {doc.MaSoThue} in {doc.DuongDan}");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
