/*
 * Holds the text and placement of a visible PDF signature, which CreateEmptySignature reads.
 */
namespace Core.SignServer.LibPdf
{
    public class SignatureInfo
    {
        public string reason { get; set; }
        public string contact { get; set; }
        public string location { get; set; }
        public string signerLabel { get; set; }
        public string signDateLabel { get; set; }
        public int pageNum { get; set; }
        public int visibleX { get; set; }
        public int visibleY { get; set; }
        public int visibleWidth { get; set; }
        public int visibleHeight { get; set; }

        /// <summary>
        /// Defaults give a 200x50 box at the origin of page 1 with Vietnamese reason and label
        /// text; contact stays null.
        /// </summary>
        public SignatureInfo()
        {
            visibleX = 0;
            visibleY = 0;
            visibleWidth = 200;
            visibleHeight = 50;
            pageNum = 1;

            reason = "Ký chứng từ đính kèm";
            location = "";
            signerLabel = "Ký bởi";
            signDateLabel = "Ký ngày";
        }
    }
}
