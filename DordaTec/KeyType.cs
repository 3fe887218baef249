namespace DordaTec
{
    /// <summary>
    /// RELATIONSHIP_KEY is 0, and the rest follow in order, with NO_KEY last.
    /// </summary>
    internal enum KeyType
    {
        RELATIONSHIP_KEY = 0,
        SESSION_KEY,
        RELATIONSHIP_KEY_CTR, // (RELATIONSHIP_KEY + CTR serial number)
        SESSION_KEY_CTR,      // (SESSION_KEY + CTR serial number)
        NO_KEY,
    };
}
