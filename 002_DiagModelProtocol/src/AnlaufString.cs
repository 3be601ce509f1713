// The code-protection tool this product was built with took the string literals out of the
// code and left calls to this class in their place. By the owner's rule none of them is decoded
// and no plain text stands in for them: every member returns string.Empty, so code that
// dispatches on these strings takes its own "unknown" path.
namespace DiagModel.Protocol
{
    internal static class AnlaufString
    {
        public static string eg() { return string.Empty; }
        public static string eh() { return string.Empty; }
        public static string ei() { return string.Empty; }
        public static string ej() { return string.Empty; }
        public static string ek() { return string.Empty; }
        public static string et() { return string.Empty; }
        public static string eu() { return string.Empty; }
        public static string ev() { return string.Empty; }
        public static string ew() { return string.Empty; }
        public static string ex() { return string.Empty; }
        public static string ey() { return string.Empty; }
        public static string ez() { return string.Empty; }
        public static string fa() { return string.Empty; }
        public static string fb() { return string.Empty; }
        public static string fc() { return string.Empty; }
        public static string fd() { return string.Empty; }
        public static string fg() { return string.Empty; }
        public static string fh() { return string.Empty; }
        public static string fi() { return string.Empty; }
        public static string fj() { return string.Empty; }
        public static string fk() { return string.Empty; }
        public static string fl() { return string.Empty; }
        public static string fm() { return string.Empty; }
        public static string fn() { return string.Empty; }
        public static string gl() { return string.Empty; }
        public static string gm() { return string.Empty; }
        public static string gn() { return string.Empty; }
        public static string go() { return string.Empty; }
        public static string gp() { return string.Empty; }
        public static string gq() { return string.Empty; }
        public static string gr() { return string.Empty; }
        public static string gs() { return string.Empty; }
        public static string gt() { return string.Empty; }
        public static string gu() { return string.Empty; }
        public static string gv() { return string.Empty; }
    }
}
