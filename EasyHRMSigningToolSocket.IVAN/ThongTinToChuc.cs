/*
 * Groups one set of values as public string auto-properties with no behavior. Every member is text
 * and starts as null, including so_luong_file, which is an int in FileHSo, so converting between
 * the two classes needs explicit parsing.
 */
namespace EasyHRMSigningToolSocket.IVAN
{
    public class ThongTinToChuc
    {
        public string ten_to_chuc { get; set; }
        public string ma_don_vi { get; set; }
        public string loai_doi_tuong { get; set; }
        public string tax_code { get; set; }
        public string ten_nguoi_ky { get; set; }
        public string dien_thoai { get; set; }
        public string ngay_lap { get; set; }
        public string so_luong_file { get; set; }
        public string ma_cqql { get; set; }
        public string ma_thu_tuc { get; set; }
        public string ten_thu_tuc { get; set; }
        public string ky_ke_khai { get; set; }
        public string key { get; set; }
        public string node_ky { get; set; }
        public string node_start { get; set; }
        public string to_chuc_id { get; set; }
        public string email { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Like every other member, this is an ordinary string property that nothing in this class
        /// hides, clears or checks.
        /// </summary>
        public string password { get; set; }
        public string group_staff_info { get; set; }
    }
}
