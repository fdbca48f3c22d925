using Core.SignServer.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.SignServer.LibPdf
{
    public class PdfSigner
    {
        /**
         * 
         * @param sourcePath Đường dẫn tệp (file) PDF nguồn
         * @param cert       Chứng thư số dùng để ký
         * @param sigInfo    Thông tin hình ảnh khi ký
         * @param signFieldName Tên trường chữ ký
         * @param companyName   Tên công ty ký
         * @param signDate      Ngày tháng ký
         *                  PDFSignedFile.Content: Nội dung mảng byte của tệp sau khi ký
        */
        public static PDFSignedFile SignFile(string sourcePath, X509Certificate2 cert,
                SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {
            //Lưu certificate vào HashObject       
            string base64cert = Convert.ToBase64String(cert.RawData);
            //Tạo ra Hashvalue
            var hashObj = CreateHash(sourcePath, base64cert, sigInfo, signFieldName, signDate, companyName, "sha256");
            //Đọc Privatekey trên source
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;

            //Convert hash value đã đc hash from client -> byte array
            byte[] hashValue = Convert.FromBase64String(hashObj.HashValue);

            //Mã hóa Hashvalue với Privatekey
            byte[] signature = rsa.SignHash(hashValue, CryptoConfig.MapNameToOID(hashObj.HashAlgorithm));

            return PdfSigner.InsertSignature(hashObj.RandomID, signature);
        }

        /**
         * 
         * @param content dữ liệu cần ký dưới dạng Mảng byte
         * @param cert       Chứng thư số dùng để ký
         * @param sigInfo    Thông tin hình ảnh khi ký
         * @param signFieldName Tên trường chữ ký
         * @param companyName   Tên công ty ký
         * @param signDate      Ngày tháng ký
         *                  PDFSignedFile.Content: Nội dung mảng byte của tệp sau khi ký
        */
        public static PDFSignedFile SignFile(byte[] content, X509Certificate2 cert,
                SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {
            //Lưu certificate vào HashObject       
            string base64cert = Convert.ToBase64String(cert.RawData);
            //Tạo ra Hashvalue
            var hashObj = CreateHash(content, base64cert, sigInfo, signFieldName, signDate, companyName, "sha256");
            //Đọc Privatekey trên source
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;

            //Convert hash value đã đc hash from client -> byte array
            byte[] hashValue = Convert.FromBase64String(hashObj.HashValue);

            //Mã hóa Hashvalue với Privatekey
            byte[] signature = rsa.SignHash(hashValue, CryptoConfig.MapNameToOID(hashObj.HashAlgorithm));

            return PdfSigner.InsertSignature(hashObj.RandomID, signature);
        }

        /**
         * 
         * @param urlFile      Đường dẫn tệp PDF nguồn
         * @param cert         Chứng thư số dùng ký
         * @param MST          MST khách hàng
         * @param companyName  Tên công ty ký, "KH" để lấy tên từ chứng thư
         */
        public static void SignDefaultLocation(string urlFile, X509Certificate2 cert, string MST, string companyName)
        {
            //Đọc file để lấy số lượng page
            PdfReader reader = new PdfReader(urlFile);
            int numberPage = reader.NumberOfPages;
            reader.Close();
            //bắt đầu ký vào cuối file trên pdf
            // chữ ký nằm ở vị trí trang cuối và dưới bên trái	
            SignatureInfo sigInfo = new SignatureInfo()
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 60,
                pageNum = numberPage,
                reason = "Ký hợp đồng",
                location = "",
                signerLabel = "Ký bởi",
                signDateLabel = "Ký ngày"
            };

            SignFile(urlFile, cert, sigInfo, MST, System.DateTime.Now, companyName)
                    .SaveToDisk(urlFile);
        }

        /**
         *  ChuKySo_Online
         * @param urlFile
         * @param base64Cert
         * @param MST
         * @return
         */
        public static HashObject SignToolDefaultLocation(string urlFile, string base64Cert, string MST, string companyName)
        {
            //Đọc file để lấy số lượng page
            PdfReader reader = new PdfReader(urlFile);
            int numberPage = reader.NumberOfPages;
            reader.Close();
            //bắt đầu ký vào cuối file trên pdf
            // chữ ký nằm ở vị trí trang cuối và dưới bên trái
            SignatureInfo sigInfo = new SignatureInfo()
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 70,
                pageNum = numberPage,
                reason = "Ký hợp đồng",
                location = "",
                signerLabel = "Ký bởi",
                signDateLabel = "Ký ngày"
            };

            HashObject hashObj = CreateHash(urlFile, base64Cert, sigInfo, MST, System.DateTime.Now, companyName, null);
            hashObj.FilePath = urlFile;
            return hashObj;
        }

        /**
         * 
         * @param sourceContent Tập tin nguồn trên dạng mảng byte (File PDF , không chứa signature placeholder)
         * @param base64Cert      Chuỗi Chứng thư số dùng để ký
         * @param sigInfo         Thông tin ký
         * @param signFieldName  Mã số thuế Công ty
         * @param signDate       Ngày Ký
         * @param hashAlgorithm  Thuật toán Hashing
         *          - trả về HashObject dữ liệu cần dùng trả về cho Client (HashAlgorithm, RandomID, HashValue)
        */
        public static HashObject CreateHash(
            byte[] sourceContent,
            string base64Cert,
            SignatureInfo sigInfo,
            string signFieldName,
            DateTime signDate,
            string companyName,
            string hashAlgorithm = null,
            string key = "")
        {
            if (string.IsNullOrEmpty(key)) key = Guid.NewGuid().ToString();
            string tempFile = GetTempFilePath(key, ".pdf");
            PdfSignature pdfSignAPI = new PdfSignature(hashAlgorithm);
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            }
            catch (Exception)
            {
                throw new Exception("Base64 of certificate is not valid");
            }

            //Chuan bi dữ liệu để PDF trả về các giá trị cho server tự xử lý
            // và PDF tạm lưu lại file path cho ng` sau kí trả chữ ký lại
            string hashAlgorithmName;
            Dictionary<string, byte[]> hash = pdfSignAPI.CreateHash(sourceContent, tempFile, signFieldName, cert, sigInfo, signDate, companyName, out hashAlgorithmName);
            
                
            HashObject data = new HashObject()
            {
                RandomID = key,                                     // xac dinh lich su san sang de ghi chữ ký vào file pdf
                HashValue = Convert.ToBase64String(hash["ForSign"]), // lấy được
                HashAlgorithm = hashAlgorithmName                   // lấy được
            };

            try
            {
                string tempHashFile = GetTempFilePath(key, ".json");
                
                string jsonSave = JsonConvert.SerializeObject(
                    new SavedInfo()
                    {
                        base64Hash = Convert.ToBase64String(hash["ForSave"]),
                        base64Cert = base64Cert,
                        signDateString = signDate.ToString("dd/MM/yyyy HH:mm:ss"),
                        hashAlgorithmName = hashAlgorithmName,
                        signFieldName = signFieldName
                    }    
                );

                File.WriteAllText(tempHashFile, jsonSave);

            }
            catch (Exception)
            {
                throw new Exception("Cannot save signing info");
            }
            return data;
        }

        /**
    * 
    * @param sourcePath  Đường dẫn đến file cân ký
    * @param base64Cert     Chuỗi Chứng thư số dùng ký
    * @param sigInfo        Thông tin ký
    * @param signFieldName Mã số thuế Công ty
    * @param signDate      Ngày Ký
    * @param hashAlgorithm Thuật toán Hashing
    *               - trả về HashObject dữ liệu cần dùng trả về cho Client (HashAlgorithm, RandomID, HashValue)
   */
        public static HashObject CreateHash(
            string sourcePath,
            string base64Cert,
            SignatureInfo sigInfo,
            string signFieldName,
            DateTime signDate,
            string companyName,
            string hashAlgorithm = null)
        {
            byte[] sourceContent;
            try
            {
                sourceContent = File.ReadAllBytes(sourcePath);
            }
            catch (Exception)
            {
                throw new Exception("Cannot read file from source path");
            }

            return CreateHash(sourceContent, base64Cert, sigInfo, signFieldName, signDate, companyName, hashAlgorithm);
        }

        /**
         * 
         * @param key   giá trị random trả về ở hàm CreateHash
         * @param externalSignature  giá trị chữ ký số của tài liệu cần ký
         *  *      PDFSignedFile.Content là dữ liệu mảng byte của file pdf (đã ghi chữ ký số)
        */
        public static PDFSignedFile InsertSignature(string key, byte[] externalSignature)
        {
            string tempFile = GetTempFilePath(key, ".pdf");
            string tempInfoPath = GetTempFilePath(key, ".json");
            string signFieldName;
            byte[] tempHash;
            X509Certificate2 cert;
            DateTime signDate;
            SavedInfo savedInfo;

            try
            {
                string json = File.ReadAllText(tempInfoPath);
                savedInfo = JsonConvert.DeserializeObject<SavedInfo>(json);

                tempHash = Convert.FromBase64String(savedInfo.base64Hash);
                signDate = DateTime.ParseExact(
                    savedInfo.signDateString, 
                    "dd/MM/yyyy HH:mm:ss", null);
                cert = new X509Certificate2(Convert.FromBase64String(savedInfo.base64Cert));
                
                signFieldName = savedInfo.signFieldName;
            }
            catch (Exception e)
            {
                throw new Exception("Cannot read saved signing info. " + e.Message);
            }

            byte[] tempContent;
            try
            {
                tempContent = File.ReadAllBytes(tempFile);
            }
            catch (Exception)
            {
                throw new Exception("Cannot read temporary pdf file");
            }

            PdfSignature pdfSignAPI = new PdfSignature();

            PDFSignedFile file = pdfSignAPI.InsertSignature(tempContent, tempHash, externalSignature,
                    new List<X509Certificate2>() { cert }, signDate, signFieldName);

            try
            {
                File.Delete(tempFile);
                File.Delete(tempInfoPath);
            }
            catch (Exception)
            {
                throw new Exception("Cannot delete temporary files");
            }

            return file;
        }

        private static string GetTempFilePath(string key, string extension)
        {
            string baseDir = Path.GetFullPath(Path.GetTempPath());
            string fullPath = Path.GetFullPath(baseDir + key + extension);
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Invalid key");
            return fullPath;
        }
    }

    public class SavedInfo
    {
        public string base64Hash { get; set; }
        public string base64Cert { get; set; }
        public string signDateString { get; set; }
        public string hashAlgorithmName { get; set; }
        public string signFieldName { get; set; }
    }
}
