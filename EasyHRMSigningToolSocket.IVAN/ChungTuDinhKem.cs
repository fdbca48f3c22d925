/*
 * Holds one set of values as virtual string properties with no logic. Because they are virtual, a
 * subclass can override any getter or setter, and every value is null until it is assigned.
 */
using static System.Net.Mime.MediaTypeNames;

namespace EasyHRMSigningToolSocket.IVAN
{
    public class ChungTuDinhKem
    {
        public virtual string BaseUrl { get; set; }
        public virtual string Resource { get; set; }
        public virtual string MaToKhai { get; set; }
        public virtual string TenToKhai { get; set; }
        public virtual string Token { get; set; }
        public virtual string DuongDan { get; set; }
        public virtual string MaSoThue { get; set; }
        public virtual string TenCongTy { get; set; }
        public virtual string LoaiFile { get; set; }
    }
}
