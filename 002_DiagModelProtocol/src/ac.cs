// The code-protection tool this product was built with took the string literals out of the
// code and left calls to this class in their place. By the owner's rule none of them is decoded
// and no plain text stands in for them: every member returns string.Empty, so code that
// dispatches on these strings takes its own "unknown" path.
namespace DiagModel.Protocol
{
    internal static class ac
    {
        public static string el() { return string.Empty; }
        public static string em() { return string.Empty; }
        public static string en() { return string.Empty; }
        public static string eo() { return string.Empty; }
        public static string ep() { return string.Empty; }
        public static string eq() { return string.Empty; }
        public static string er() { return string.Empty; }
        public static string es() { return string.Empty; }
        public static string fe() { return string.Empty; }
        public static string ff() { return string.Empty; }
        public static string fo() { return string.Empty; }
        public static string fp() { return string.Empty; }
        public static string fq() { return string.Empty; }
        public static string fr() { return string.Empty; }
        public static string fs() { return string.Empty; }
        public static string ft() { return string.Empty; }
        public static string fu() { return string.Empty; }
        public static string fv() { return string.Empty; }
        public static string fw() { return string.Empty; }
        public static string fx() { return string.Empty; }
        public static string fy() { return string.Empty; }
        public static string fz() { return string.Empty; }
        public static string ga() { return string.Empty; }
        public static string gb() { return string.Empty; }
        public static string gc() { return string.Empty; }
        public static string gd() { return string.Empty; }
        public static string ge() { return string.Empty; }
        public static string gf() { return string.Empty; }
        public static string gg() { return string.Empty; }
        public static string gh() { return string.Empty; }
        public static string gi() { return string.Empty; }
        public static string gj() { return string.Empty; }
        public static string gk() { return string.Empty; }
    }
}
