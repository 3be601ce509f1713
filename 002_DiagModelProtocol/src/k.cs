// The code-protection tool this product was built with took the string literals out of the
// code and left calls to this class in their place. By the owner's rule none of them is decoded
// and no plain text stands in for them: every member returns string.Empty, so code that
// dispatches on these strings takes its own "unknown" path.
namespace DiagModel.Protocol
{
    internal static class k
    {
        public static string bi(int id)
        {
            return string.Empty;
        }
    }
}
