/*
 * Exercises PdfSigner end to end with a certificate loaded from test.pfx. Each test builds a small
 * two-page PDF and signs it, either in one step or in the two-step hash-then-insert flow, where
 * ToolSigns plays the external tool. The result is then reopened to check that the signature
 * verifies and covers the whole document. Further tests check that a repeated field is rejected,
 * the messages for a bad certificate, missing saved info and a key that leaves the temp folder,
 * and CertificateChecker's date window.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.Common;
using Core.SignServer.Exceptions;
using Core.SignServer.LibPdf;
using Core.SignServer.Util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Security.Tests
{
    public class PdfSignerTests
    {
        /// <summary>
        /// Shared by every test; Base64Cert below is its DER encoding, the form CreateHash and
        /// SignToolDefaultLocation take.
        /// </summary>
        static readonly X509Certificate2 Cert = new X509Certificate2("test.pfx", "test", X509KeyStorageFlags.Exportable);
        static readonly string Base64Cert = Convert.ToBase64String(Cert.RawData);

        /// <summary>
        /// Two pages, so the default-location test can tell the last page (2) apart from the first.
        /// </summary>
        static byte[] TwoPagePdf()
        {
            var output = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new Paragraph("Page 1"));
            document.NewPage();
            document.Add(new Paragraph("Page 2"));
            document.Close();
            return output.ToArray();
        }

        /// <summary>
        /// Writes the PDF under a fresh GUID name in the temp folder, for the overloads that take a
        /// path.
        /// </summary>
        static string TwoPagePdfFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, TwoPagePdf());
            return path;
        }

        /// <summary>
        /// Verify checks the signature cryptographically, and SignatureCoversWholeDocument fails if
        /// bytes follow the signed range; the fields are returned for further checks.
        /// </summary>
        static AcroFields AssertValidSignature(byte[] pdf, string field)
        {
            var fields = new PdfReader(pdf).AcroFields;
            Assert.True(fields.VerifySignature(field).Verify());
            Assert.True(fields.SignatureCoversWholeDocument(field));
            return fields;
        }

        /// <summary>
        /// Stands in for the external signing tool: PKCS#1 v1.5 RSA over the decoded hash bytes,
        /// under the algorithm name CreateHash reported, such as "SHA256".
        /// </summary>
        static byte[] ToolSigns(HashObject hash) =>
            Cert.GetRSAPrivateKey().SignHash(Convert.FromBase64String(hash.HashValue),
                new HashAlgorithmName(hash.HashAlgorithm), RSASignaturePadding.Pkcs1);

        [Fact]
        public void SignFileSignsPdfBytes()
        {
            // SignFile always asks CreateHash for sha256, so SHA256 is the expected algorithm.
            var signed = PdfSigner.SignFile(TwoPagePdf(), Cert, new SignatureInfo(), "0101234567", DateTime.Now, "Công ty A");
            var fields = AssertValidSignature(signed.Content, "0101234567");
            Assert.Equal("SHA256", fields.VerifySignature("0101234567").GetHashAlgorithm());
        }

        [Fact]
        public void SignDefaultLocationSignsFileInPlaceOnLastPage()
        {
            string path = TwoPagePdfFile();
            // SignDefaultLocation writes the signed bytes back over path, so the file itself is
            // reread.
            PdfSigner.SignDefaultLocation(path, Cert, "0101234567", "KH");
            var fields = AssertValidSignature(File.ReadAllBytes(path), "0101234567");
            // Expects page 2, the last page of TwoPagePdf.
            Assert.Equal(2, fields.GetFieldPositions("0101234567")[0]);
        }

        [Fact]
        public void TwoStepSigningInsertsToolSignatureAndRemovesTempFiles()
        {
            // No algorithm is passed here, so SHA256 is what comes back when none is given.
            var hash = PdfSigner.SignToolDefaultLocation(TwoPagePdfFile(), Base64Cert, "0101234567", "Công ty A");
            Assert.Equal("SHA256", hash.HashAlgorithm);
            var signed = PdfSigner.InsertSignature(hash.RandomID, ToolSigns(hash));
            AssertValidSignature(signed.Content, "0101234567");
            // InsertSignature deletes both temp files named by the key once the signed content is
            // built.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hash.RandomID + ".pdf")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hash.RandomID + ".json")));
        }

        [Fact]
        public void CreateHashWithSha512IsInsertedAsSha512()
        {
            // Passes a null SignatureInfo; the requested sha512 comes back as SHA512 and must
            // reach insertion through the saved JSON.
            var hash = PdfSigner.CreateHash(TwoPagePdf(), Base64Cert, null, "0101234567", DateTime.Now, "KH", "sha512");
            Assert.Equal("SHA512", hash.HashAlgorithm);
            AssertValidSignature(PdfSigner.InsertSignature(hash.RandomID, ToolSigns(hash)).Content, "0101234567");
        }

        [Fact]
        public void SameFieldTwiceIsADuplicateSignature()
        {
            var signed = PdfSigner.SignFile(TwoPagePdf(), Cert, new SignatureInfo(), "0101234567", DateTime.Now, "KH");
            // Signing the already-signed bytes again under the same field name must throw rather
            // than add a second field.
            Assert.Throws<DuplicateSignatureException>(() =>
                PdfSigner.SignFile(signed.Content, Cert, new SignatureInfo(), "0101234567", DateTime.Now, "KH"));
        }

        [Fact]
        public void BadInputsGiveTheirMessages()
        {
            // The failed base64 decode is replaced by a fixed message.
            Assert.Equal("Base64 of certificate is not valid", Assert.Throws<Exception>(() =>
                PdfSigner.CreateHash(TwoPagePdf(), "not base64!", null, "0101234567", DateTime.Now, "KH")).Message);
            // A fresh GUID has no saved .json file, so reading fails; the message starts with this
            // prefix and then carries the underlying error.
            Assert.StartsWith("Cannot read saved signing info", Assert.Throws<Exception>(() =>
                PdfSigner.InsertSignature(Guid.NewGuid().ToString(), new byte[256])).Message);
            // "../x" resolves outside the temp folder, so GetTempFilePath rejects it before any
            // file is read.
            Assert.Equal("Invalid key", Assert.Throws<Exception>(() =>
                PdfSigner.InsertSignature("../x", new byte[256])).Message);
        }

        [Fact]
        public void CheckDateRejectsDatesOutsideTheCertificate()
        {
            var checker = new CertificateChecker(Cert);
            // A day past NotAfter and a day before NotBefore must each throw with the phrase
            // shown; a day after NotBefore must pass.
            Assert.Contains("hết hạn", Assert.Throws<Exception>(() => checker.CheckDate(Cert.NotAfter.AddDays(1))).Message);
            Assert.Contains("chưa được sử dụng", Assert.Throws<Exception>(() => checker.CheckDate(Cert.NotBefore.AddDays(-1))).Message);
            checker.CheckDate(Cert.NotBefore.AddDays(1));
        }
    }
}
