// Stand-in for iTextSharp 5's iTextSharp.text.io (not served here): byte ranges of a PDF, read
// through iTextSharp.LGPLv2.Core's RandomAccessFileOrArray.
using System.IO;
using iTextSharp.text.pdf;

namespace iTextSharp.text.io
{
    public class RandomAccessSourceFactory
    {
        /// <summary>The bytes of source that ranges names as start/length pairs, one after the other.</summary>
        public byte[] CreateRanged(RandomAccessFileOrArray source, long[] ranges)
        {
            var bytes = new MemoryStream();
            for (int i = 0; i + 1 < ranges.Length; i += 2)
                StreamUtil.CopyBytes(source, ranges[i], ranges[i + 1], bytes);
            return bytes.ToArray();
        }
    }

    public class RASInputStream : MemoryStream
    {
        public RASInputStream(byte[] ranged) : base(ranged, false) { }
    }

    public static class StreamUtil
    {
        public static void CopyBytes(RandomAccessFileOrArray source, long start, long length, Stream output)
        {
            var buffer = new byte[length];
            source.Seek(start);
            source.ReadFully(buffer);
            output.Write(buffer, 0, buffer.Length);
        }
    }
}
