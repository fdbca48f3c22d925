/*
 * Signs a PDF in two passes around a signer that works outside this class. CreateHash writes a
 * copy of the document to a temp file with a visible signature field and a blank, reserved
 * contents gap. PreSign then reads that file back, hashes every byte outside the gap, and hashes
 * the CMS authenticated attributes built on that digest. The caller has the attribute hash signed
 * elsewhere and passes the temp file bytes, the document digest and the raw signature to
 * InsertSignature, which wraps them in a CMS container and writes it as hex into the gap. The hash
 * name and hash object fields are shared by both passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.Common;
using Core.SignServer.Exceptions;
using Core.SignServer.Util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;

namespace Core.SignServer.LibPdf
{
    public class PdfSignature
    {
        /// <summary>
        /// Base64 image bytes that CreateEmptySignature decodes and draws onto the signature
        /// appearance.
        /// </summary>
        private const string VALID_IMG =
            "iVBORw0KGgoAAAANSUhEUgAAADAAAAAwCAYAAABXAvmHAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAABqRJREFUeNrsWX1MU1cUP+17bV8LbfkQlLEZTDOmohOFGaMwE5gOxZlsc//41xIzExMMpkQCkSxZ4qKxMSEhcXFz2ZZt2ZzLNqdRo5CREfET3dgU50SFBcP4EEpp30f7XnfOK8WCpbR8zoSbnL737rv3vt/v3HPOPfdW4/f74VkuWnjGyxyBOQKTLCz9fNL43qwBOPHVF+GqF6EYUW5H6nv+iPS/nIF9FqvlfmJy0i28fz+qGfgfhdIKs9Wyf9u77wCj1cLxz777YKDfKWP9hxF9QFGUWZMR4C3mA5vffgO8IoDAK1CM91i3n95FJODHgWZLguDjzfEHNr21BVitDtxOQRWthgWqM8XHHcA29rFnwK/Mivg1qunujVPBFwPDIPhBEWRZVoXuWVYPRW9uBlOc6TC2LQlPQFZmXPyKH3769pu9COzQ61uLUNukeQTvlYfb0D3NhI7hYMOWjcBxXA3C3TXrPkBB4+fvj9sJ/AYEzzB6cA8END+6rc8ng8clgN5ggsItG8DAcUcQ8o5RBOQZEz+azukfTtiNaBIFxa8BS2YzICB435h9fD6fSoJDEmvX54NOpzuGsK3DYZSmayaKRqOBs6d+LDWajIcLigrQNAzgQc0ryvhhHHnAoJPMSws6vR68Xm8KVjtVAjK9nQHwF06fIvDVr25cDww6pxu1Gg34YBEFAZouXwKPx12Fj/dCZkAe46MAdefOLhxynI8Kiza1T2TNI/C1586UckauOq8wD3QsaT528DeuXgae56tCFzbVB4JhK1TI9hB8sVarbXs5d1kF2l0bPu+g+nDtxxJyxLpzZ0oMnKF6bcG6IYcV0AR8UY/h8XigKQz44RkYbUKk+Ybauq0I/mRufi48n5EGiSlJ0Fh36Vj9hfNMfmHhx9HMBGm+obaWwNesWb9GjfOeQTEmzUuiCM03mnBlfhp8yDogD4sfyTTU1W1lGObkqrWrwGpJgN5Hg6rDrc5/BR1IdxTf76RVNLTfaKH3DXW1JXqDvob60YLEu0TwoeYj9QsVATXf3HR9TPBPmxCCv1hfv03LaE+uWL0CLBYrDOJ0C7yEDicieA5y1+VgTNYfvVj/SwmZx1hmg+93EfjcvNwhhxVjMhsewf/x200QBKFq3GQuCP5KQwOBP5GN4OMtZhW8Vwp8lK4eFy3tBli5JptI1Fxu+LVktE/QM9bvwpk6ko3tGMptBgKajwX87eZmctzKSOCfEFB8cL2xcTuBX56bBUaTKeBoklddYIJCzxT6tFoWVqxerpK41thYqihDbfCKzzsJPL1nGVZt7/OOHCeS8LwH7tz6E0RRBX8wqi3lzStXt6PDfr0sZylwxrjAdEvhNUaa9AxK6KAsLM/JIhLVN65ctVNyhuPsZHXs0axVSwKJmUuKSfNo6/B3Sws5blTgh6MQxflFNhtoZB3wzuiiBI85isHIQNbKxXDr5p3Dv1+7ziD4Q0uzF6PDo8MOSDFFG68kwYPWeyBJUtTgQwl82tPTk6fXGwIxNJoiB3yHSCzNzoR7LfcPLXoxQ7V5jytG8GhibQ/uE4mYwA8TyFyy5PO7LS05GLpK0tLTo+9NJHxe0CMJ20s2NUXmY4zz5B/tbW10jRn8k4UMNWnLzNzdevcupbol89PSYhrE55pYLkVZZkd7O10nBH4EASoZNtvuh62tKol5qanqSjpdhcB3dnRMCnzYZG5hRsbu9ocPZVxJS5NTUqaFBIHv6uycNPgxc6H0hS/s6Wj/B5SurtKkeclTSkJG8N1dXXiVK/E7B+k7kycQJp1ekP7cns6OR9Db3V2akJQ0JSToO4+7e+hajuM7ZHny+5CI+4HUBfP3dHX+K/f19tqtCQmTIkFg+x/3qeBxXIciT80matwdWXLqvLLerh7o7+uzm62WCZEgsM5+J21dy3E8x1TuAKPaEycmJ5X19T6GgX6nPd5sjokEZaYu5wBdy3Ecx1Tvv9ngqcR4xZpoLXP2OTFDddlN8aaoSBB4t8utgsf+DmUa9t5s8EPRFLPVXOZyumQEtdcYZ4xIgsb0uD20OpdjP0e035gWEwotcfFx5e5Bt4zgKjiOC0tCTSkws8QFsRzbO6bz2IYNno3GUlD7lbybx/RXqNBz+hEk6NRN5EUVPLZzxDr2hAj4JzC9nNFQKfCiLAniPjpoIg4EXhK9Knh87/Ar039gFpMPjC56g66KAEuitI9lGfUck8Bj/bTZ/JT/Q6PTs1W4e/sLN+zq4Rc+fzmT//ho5v6pnyMwR2COwKyW/wQYAMgN/37otPaaAAAAAElFTkSuQmCC";
        /// <summary>
        /// Hash name given to the iText and BouncyCastle calls, paired with the .NET hash object
        /// below; every branch of both UpdateAlgo methods sets the two together, and both stay null
        /// until one of those methods runs.
        /// </summary>
        string _hashAlgorithmName;
        HashAlgorithm _hashAlgorithm { get; set; }
        /// <summary>
        /// Encryption algorithm name given to SetExternalDigest, so the externally produced
        /// signature is recorded as RSA.
        /// </summary>
        readonly string _signAlgo = "RSA";

        /// <summary>
        /// A null or empty name leaves the algorithm unset, so CreateHash later picks it from the
        /// certificate.
        /// </summary>
        public PdfSignature(string hashAlgorithm = null)
        { 
            if(!string.IsNullOrEmpty(hashAlgorithm)) UpdateAlgoByName(hashAlgorithm);
        }

        /// <summary>
        /// Chooses the hash from the certificate's signature algorithm. Any exception is caught and
        /// leaves the previous algorithm in place.
        /// </summary>
        public void UpdateAlgoByCert(X509Certificate2 cert) {
            try
            {
                string algo = cert.SignatureAlgorithm.FriendlyName;
                if (algo != null)
                {
                    // The substring match is case-sensitive and unlike UpdateAlgoByName has no
                    // lowercasing: "sha256RSA" gives SHA256, while any name without "sha256" or
                    // "sha512", such as "sha384RSA", falls through to SHA1.
                    if (algo.Contains("sha256"))
                    {
                        _hashAlgorithmName = "SHA256";
                        _hashAlgorithm = new SHA256Managed();
                    }
                    else if (algo.Contains("sha512"))
                    {
                        _hashAlgorithmName = "SHA512";
                        _hashAlgorithm = new SHA512Managed();
                    }
                    else
                    {
                        _hashAlgorithmName = "SHA1";
                        _hashAlgorithm = new SHA1Managed();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void UpdateAlgoByName(string hashName)
        {
            // Lowercasing lets "SHA512" or "sha512" match alike; a name like "sha384" matches
            // neither branch and gives SHA1.
            hashName = hashName?.ToLower();
            if (hashName != null)
            {
                if (hashName.Contains("sha256"))
                {
                    _hashAlgorithmName = "SHA256";
                    _hashAlgorithm = new SHA256Managed();
                }
                else if (hashName.Contains("sha512"))
                {
                    _hashAlgorithmName = "SHA512";
                    _hashAlgorithm = new SHA512Managed();
                }
                else
                {
                    _hashAlgorithmName = "SHA1";
                    _hashAlgorithm = new SHA1Managed();
                }
            }
        }

        /// <summary>
        /// First pass: returns a dictionary where "ForSave" is the document digest that must later
        /// be passed to InsertSignature as hash, and "ForSign" is the hash the external signer must
        /// sign. The temp file written here is the document InsertSignature completes, and the same
        /// signDate must be passed to both calls.
        /// </summary>
        public Dictionary<string, byte[]> CreateHash(
            byte[] sourceContent,
            string tempFile, 
            string fieldName,
            X509Certificate2 cert, 
            SignatureInfo sigInfo,
            DateTime signDate,
            string companyName,
            out string hashAlgorithmName
            )
        {
            // The certificate decides only when the constructor set no algorithm; if its algorithm
            // name is null or the lookup throws, the name stays null.
            if (_hashAlgorithm == null)
                UpdateAlgoByCert(cert);
            // Assigned before validation so it reflects the algorithm that PreSign will use.
            hashAlgorithmName = _hashAlgorithmName;
            if (sourceContent == null) throw new Exception("Source data is null");
            if (string.IsNullOrEmpty(tempFile)) throw new Exception("Temp path is null or empty");
            if (string.IsNullOrEmpty(fieldName)) throw new Exception("Field name is null or empty");
            if (cert == null) throw new Exception("Selected certificate is null");
            // A missing layout falls back to the defaults of SignatureInfo.
            if (sigInfo == null) sigInfo = new SignatureInfo();
            CreateEmptySignature(sourceContent, tempFile, fieldName, cert, sigInfo, signDate, companyName );

            // Only the signer certificate forms the chain used to build the authenticated
            // attributes.
            return PreSign(tempFile, fieldName, new List<X509Certificate2>() { cert }, signDate);
        }

        /// <summary>
        /// Writes the temp file: a new signature field with a drawn appearance and an empty
        /// contents gap, produced by a blank external container.
        /// </summary>
        void CreateEmptySignature(
            byte[] sourceContent,
            string tempFile,
            string fieldName,
            X509Certificate2 cert, 
            SignatureInfo sigInfo,
            DateTime signDate,
            string companyName
            )
        {
            PdfReader reader = new PdfReader(sourceContent);

            FileStream sg = null;
            try
            {
                sg = new FileStream(tempFile, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                // The reader is closed on each failure path before the exception is rethrown.
                reader.Close();
                throw e;
            }

            PdfStamper stamper = null;
            try
            {
                // Append mode writes the signature as an incremental update, so earlier revisions
                // and signatures stay byte-identical.
                stamper = PdfStamper.CreateSignature(reader, sg, '\0', null, true);
            }
            catch (Exception e)
            {
                reader.Close();
                sg.Close();
                throw e;
            }
            PdfSignatureAppearance sap = stamper.SignatureAppearance;
            sap.SignDate = signDate;
            sap.Reason = sigInfo.reason;
            sap.Contact = sigInfo.contact;
            sap.Location = sigInfo.location;
            try
            {
                // The field rectangle runs from (visibleX, visibleY) to (visibleX + visibleWidth,
                // visibleY + visibleHeight) on pageNum; with the defaults that is (0,0)-(200,50)
                // on page 1.
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(
                    sigInfo.visibleX, sigInfo.visibleY,
                    sigInfo.visibleX + sigInfo.visibleWidth, 
                    sigInfo.visibleY + sigInfo.visibleHeight
                    ), 
                    sigInfo.pageNum, fieldName);
            }
            catch (ArgumentException e)
            {
                reader.Close();
                sg.Close();
                throw new DuplicateSignatureException(e);
            }
            // Parsed into a BouncyCastle certificate so the subject CN can be read for the "KH"
            // text below.
            var bcCertParser = new X509CertificateParser();
            var bcCert = bcCertParser.ReadCertificate(cert.RawData);

            // Creating the appearance

            //Chọn font chữ trong hệ thống
            string fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "times.ttf");

            //Tạo font
            BaseFont baseFont;
            try
            {
                // IDENTITY_H encoding lets the Unicode label text render; the font is not
                // embedded.
                baseFont = BaseFont.CreateFont(fontPath, BaseFont.IDENTITY_H, false);
            }
            catch (Exception e)
            {
                reader.Close();
                sg.Close();
                throw e;
            }
            // The details are drawn in red at 10pt, the "Signature Valid" heading in black at
            // 11pt.
            var font = new iTextSharp.text.Font(baseFont, 10, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.RED);
            var font11 = new iTextSharp.text.Font(baseFont, 11, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.BLACK);

            //Tạo Text hiển thị của chữ ký điện tử
            PdfTemplate tp = sap.GetLayer(2);
            string text;
            // For "KH" the signer shown is the certificate's CN; for any other value the
            // companyName itself is shown.
            if (companyName == "KH")
            {
                text = Environment.NewLine + Environment.NewLine + $"{sigInfo.signerLabel}: {CertificateInfo.GetSubjectFields(bcCert).GetField("CN")}" +
                Environment.NewLine + $"{sigInfo.signDateLabel}: {signDate:dd/MM/yyyy}";

            }
            else
            {
                text = Environment.NewLine + Environment.NewLine + $"{sigInfo.signerLabel}: {companyName}" +
                Environment.NewLine + $"{sigInfo.signDateLabel}: {signDate:dd/MM/yyyy}";
            }

            //Chỉnh font chữ cho hình ảnh theo text lớn nhất
            float fontSize = 0;
            float padding = 5;
            // The inner box is inset 5 on the left, right and top and 4 at the bottom; for a
            // 200x50 field it is 190 wide and 41 high.
            Rectangle rectPadding = new Rectangle(
                padding, 4,
                sap.Rect.Width - padding,
                sap.Rect.Height - padding);
            // fontSize is always 0 here, so FitText always runs and picks the largest size up to
            // 10 that fits the text in the inner box.
            if (fontSize <= 0)
            {
                Rectangle area =
                    new Rectangle(rectPadding.Width, rectPadding.Height);

                fontSize =
                    ColumnText.FitText(
                        font,
                        text, area, 10, sap.RunDirection);
            }

            //Hiển thị text vào pdf
            ColumnText ct = new ColumnText(tp);
            ct.RunDirection = sap.RunDirection;
            // The heading and the details share one column and one leading; the two leading
            // newlines in text push the details below the heading.
            ct.SetSimpleColumn(new iTextSharp.text.Phrase("Signature Valid", font11), rectPadding.Left, rectPadding.Bottom, rectPadding.Right, rectPadding.Top, fontSize, Element.ALIGN_LEFT);

            ct.Go();

            ColumnText ct2 = new ColumnText(tp);
            ct2.RunDirection = sap.RunDirection;
            ct2.SetSimpleColumn(new iTextSharp.text.Phrase(text, font), rectPadding.Left, rectPadding.Bottom, rectPadding.Right, rectPadding.Top, fontSize, Element.ALIGN_LEFT);

            ct2.Go();

            sap.GetAppearance();
            var rect = sap.Rect;
            //Vẽ khung biểu diễn chữ ký điện tử
            tp.SetRGBColorStroke(255, 0, 0);
            tp.SetLineWidth(1f);
            tp.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height);
            tp.Stroke();

            //Đặt hình ảnh chữ ký điện tử dám bảo uy tín
            var transparency = new PdfGState();
            transparency.FillOpacity = 0.6f;
            tp.SetGState(transparency);

            var image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(VALID_IMG));
            // The image is scaled to fit within 50x35, keeping its aspect ratio, and is placed at
            // (2,30) in the appearance layer.
            image.ScaleToFit(50, 35);
            image.SetAbsolutePosition(2, 30);
            tp.AddImage(image);

            //Bổ sung nhà cung cấp giải pháp "PPKLite".
            var external = new com.itextpdf.text.pdf.security.ExternalBlankSignatureContainer(
                PdfName.ADOBE_PPKLITE,
                PdfName.ADBE_PKCS7_DETACHED);

            //Đóng cửa nhà cung cấp.
            MakeSignature.SignExternalContainer(sap, external, 8192);

            try
            {
                reader.Close();
                sg.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads the temp file back, hashes the signed byte ranges and returns that digest together
        /// with the hash of the authenticated attributes built from it.
        /// </summary>
        Dictionary<string, byte[]> PreSign(
            string tempFile,
            string fieldName,
            IList<X509Certificate2> chain,
            DateTime signDate
            )
        {
            PdfReader reader = new PdfReader(tempFile);

            AcroFields af = reader.AcroFields;
            PdfDictionary dic = af.GetSignatureDictionary(fieldName);

            if (dic == null)
            {
                reader.Close();
                throw new Exception("No field");
            }

            PdfArray arr = dic.GetAsArray(PdfName.BYTERANGE);
            long[] gap = arr.AsLongArray();
            // Only a ByteRange of the form [0, a, b, c] is handled, meaning one gap with signed
            // bytes on either side of it.
            if ((arr.Size == 4) && (gap[0] == 0))
            {
                IList<Org.BouncyCastle.X509.X509Certificate> certChain = new List<Org.BouncyCastle.X509.X509Certificate>();
                var bcCertParser = new X509CertificateParser();
                foreach (var item in chain)
                {
                    var bcCert = bcCertParser.ReadCertificate(item.RawData);
                    if (bcCert != null)
                        certChain.Add(bcCert);
                }

                var raf = reader.SafeFile.CreateSourceView();
                // The ranged stream yields only the bytes listed in ByteRange, skipping the
                // contents gap.
                var s = new iTextSharp.text.io.RASInputStream(new iTextSharp.text.io.RandomAccessSourceFactory().CreateRanged(raf, gap));
                PdfPKCS7 sgnMock = new PdfPKCS7(null, certChain, _hashAlgorithmName, false);
                byte[] digestOrigin = DigestAlgorithms.Digest(s, _hashAlgorithmName);
                // Builds the DER authenticated attributes around the document digest and signDate;
                // InsertSignature rebuilds them from the same inputs, so they must match.
                byte[] sh = sgnMock.getAuthenticatedAttributeBytes(digestOrigin, signDate, null, null, CryptoStandard.CMS);

                // This second hash, not the document digest, is the value the external signer
                // signs.
                byte[] digest = _hashAlgorithm.ComputeHash(sh);

                reader.Close();
                var result = new Dictionary<string, byte[]>();
                result.Add("ForSave", digestOrigin);
                result.Add("ForSign", digest);
                return result;
            }
            else
            {
                reader.Close();
                throw new Exception("PreSign: Single exclusion space supported");
            }
        }

        /// <summary>
        /// Second pass: puts the external signature into the gap of the temp file made by
        /// CreateHash, for the same fieldName and signDate, and returns the finished PDF bytes.
        /// </summary>
        public PDFSignedFile InsertSignature(
            byte[] tempContent,
            byte[] hash,
            byte[] signature,
            IList<X509Certificate2> chain,
            DateTime signDate,
            string fieldName
            )
        {
            try
            {
                PdfReader reader = new PdfReader(tempContent);

                // The algorithm comes from the digest length, so a 32-byte ForSave digest selects
                // SHA256 whatever this instance used before.
                string hashName = GetHashAlgorithmNameFromDigest(hash);
                UpdateAlgoByName(hashName);

                AcroFields af = reader.AcroFields;
                PdfDictionary dic = af.GetSignatureDictionary(fieldName);

                if (dic == null)
                    throw new Exception("No field");

                // Refuses a field that has later incremental updates after it.
                if (!af.SignatureCoversWholeDocument(fieldName))
                    throw new Exception("Not the last signature");

                PdfArray arr = dic.GetAsArray(PdfName.BYTERANGE);
                long[] gap = arr.AsLongArray();

                if ((arr.Size != 4) || gap[0] != 0)
                    throw new DocumentException("Single exclusion space supported");

                IList<Org.BouncyCastle.X509.X509Certificate> certChain = new List<Org.BouncyCastle.X509.X509Certificate>();
                var bcCertParser = new X509CertificateParser();
                foreach (var item in chain)
                {
                    var bcCert = bcCertParser.ReadCertificate(item.RawData);
                    if (bcCert != null)
                        certChain.Add(bcCert);
                }

                var raf = reader.SafeFile.CreateSourceView();

                PdfPKCS7 sig = new PdfPKCS7(null, certChain, _hashAlgorithmName, false);
                sig.SetExternalDigest(signature, null, _signAlgo);
                byte[] encodedSig = sig.GetEncodedPKCS7(hash, signDate, null, null, null, CryptoStandard.CMS);
                // The gap between the two signed ranges holds the '<' and '>' delimiters plus hex
                // digits; for example gap[1]=1000 and gap[2]=17386 give 16384 hex digits.
                int contentLength = (int)(gap[2] - gap[1]) - 2;

                if ((contentLength & 1) != 0)
                    throw new DocumentException("Gap is not a mutiple of 2");

                // Two hex digits make one byte, so the example holds 8192 bytes of encoded
                // signature.
                contentLength /= 2;
                if (contentLength < encodedSig.Length)
                    throw new DocumentException("Not enough space");

                MemoryStream ss = new MemoryStream();
                // Copies bytes 0 through gap[1], ending on the '<' delimiter.
                iTextSharp.text.io.StreamUtil.CopyBytes(raf, 0, gap[1] + 1, ss);
                ByteBuffer bb = new ByteBuffer(contentLength * 2);
                foreach (byte bv in encodedSig)
                    bb.AppendHex(bv);

                // The unused room is padded with ASCII '0' digits so the file length and ByteRange
                // stay valid.
                int missing = (contentLength - encodedSig.Length) * 2;
                for (int i = 0; i < missing; ++i)
                    bb.Append((byte)48);

                bb.WriteTo(ss);
                // Copies from the '>' delimiter at gap[2]-1 through the end of the second range.
                iTextSharp.text.io.StreamUtil.CopyBytes(raf, gap[2] - 1, gap[3] + 1, ss);
                ss.Close();
                bb.Close();
                reader.Close();
                return new PDFSignedFile()
                {
                    Content = ss.ToArray()
                };
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Maps digest length to a hash name: 20 bytes give sha1, 32 sha256, 64 sha512; any other
        /// length, such as 48, also gives sha1.
        /// </summary>
        string GetHashAlgorithmNameFromDigest(byte[] digest)
        {
            switch(digest.Length)
            {
                case 20:
                    return "sha1";
                case 32:
                    return "sha256";
                case 64:
                    return "sha512";
            }

            return "sha1";
        }

    }
}
