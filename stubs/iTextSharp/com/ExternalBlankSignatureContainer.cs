// Stand-in for iTextSharp 5's ExternalBlankSignatureContainer (not served here): an
// IExternalSignatureContainer of iTextSharp.LGPLv2.Core that names Filter and SubFilter and signs
// with no bytes, leaving the space that a signature is put into later.
using System;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace com.itextpdf.text.pdf.security
{
    public class ExternalBlankSignatureContainer : IExternalSignatureContainer
    {
        readonly PdfName _filter;
        readonly PdfName _subFilter;

        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
        {
            _filter = filter;
            _subFilter = subFilter;
        }

        public byte[] Sign(Stream data) => Array.Empty<byte>();

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, _filter);
            signDic.Put(PdfName.Subfilter, _subFilter);
        }
    }
}
