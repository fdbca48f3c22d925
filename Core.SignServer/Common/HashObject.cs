/*
 * Holds a two-step signing handle: temp-file key, base64 hash to sign, algorithm name, source
 * path.
 */
namespace Core.SignServer.Common
{
    public class HashObject
    {
        public string RandomID { get; set; }
        public string HashValue { get; set; }
        public string HashAlgorithm { get; set; }
        public string FilePath { get; set; }
    }
}
