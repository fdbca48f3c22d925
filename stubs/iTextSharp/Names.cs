// Stand-in for iTextSharp 5 (not served here): its upper-case names and members, as C# 14 extension
// members of iTextSharp.LGPLv2.Core's types, each handing on to that library's own member.
using System.Linq;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace iTextSharp.text
{
    public static class BaseColorNames
    {
        extension(BaseColor)
        {
            public static BaseColor RED => BaseColor.Red;
            public static BaseColor BLACK => BaseColor.Black;
        }
    }
}

namespace iTextSharp.text.pdf
{
    public static class PdfNames
    {
        extension(PdfName)
        {
            public static PdfName BYTERANGE => PdfName.Byterange;
            public static PdfName ADOBE_PPKLITE => PdfName.AdobePpklite;
            public static PdfName ADBE_PKCS7_DETACHED => PdfName.AdbePkcs7Detached;
        }

        extension(PdfContentByte canvas)
        {
            public void SetRGBColorStroke(int red, int green, int blue) => canvas.SetRgbColorStroke(red, green, blue);
        }

        extension(PdfArray array)
        {
            public long[] AsLongArray() => Enumerable.Range(0, array.Size).Select(i => array.GetAsNumber(i).LongValue).ToArray();
        }

        extension(RandomAccessFileOrArray file)
        {
            /// <summary>A reader of its own over the same bytes.</summary>
            public RandomAccessFileOrArray CreateSourceView() => new RandomAccessFileOrArray(file);
        }

        extension(ColumnText)
        {
            /// <summary>The largest font size up to maxFontSize at which text, with that size as leading, fits in rect.</summary>
            public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
            {
                if (Fits(font, text, rect, maxFontSize, runDirection)) return maxFontSize;
                float low = 0, high = maxFontSize;
                for (int i = 0; i < 20; i++)
                {
                    float size = (low + high) / 2;
                    if (Fits(font, text, rect, size, runDirection)) low = size; else high = size;
                }
                return low;
            }
        }

        static bool Fits(Font font, string text, Rectangle rect, float size, int runDirection)
        {
            var column = new ColumnText(null) { RunDirection = runDirection };
            column.SetSimpleColumn(new Phrase(text, new Font(font.BaseFont, size, font.Style, font.Color)),
                rect.Left, rect.Bottom, rect.Right, rect.Top, size, Element.ALIGN_LEFT);
            return (column.Go(true) & ColumnText.NO_MORE_TEXT) != 0;
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public static class CryptoStandardNames
    {
        extension(CryptoStandard)
        {
            public static CryptoStandard CMS => CryptoStandard.Cms;
        }
    }
}
