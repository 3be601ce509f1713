/// <summary>
/// Keeps a token's top byte, masking with -16777216 (0xFF000000), as its TokenKind.
/// </summary>
internal static class TokenHelper
{
    public static TokenKind GetTokenKind(int token)
    {
        return (TokenKind)(token & -16777216);
    }
}
