/*
 * Holds signed PDF bytes; SaveToDisk overwrites the file at path with them.
 */
using System.IO;

namespace Core.SignServer.Common
{
    public class PDFSignedFile
    {
        public byte[] Content { get; set; }

        public void SaveToDisk(string path)
        {
            File.WriteAllBytes(path, Content);
        }
    }
}
