namespace System
{
    /// <summary>
    /// Provides the FNV-1a string hash.
    /// </summary>
    static class StringHelper
    {
        /// <summary>
        /// Computes the FNV-1a hash of a string; returns 0 for null.
        /// </summary>
        public static uint ComputeStringHash(string s)
        {
            uint hash = 0;

            // A null string yields 0 rather than throwing.
            if (s != null)
            {
                // An empty string returns the offset basis 2166136261 unchanged, which is not the
                // same as the 0 returned for null.
                hash = 2166136261;
                foreach (var c in s)
                {
                    // Each UTF-16 char is mixed in whole, not byte by byte, so results differ from
                    // FNV-1a over UTF-8 bytes for text outside ASCII. unchecked keeps the multiply
                    // wrapping modulo 2^32 even in a checked build.
                    hash = unchecked((hash ^ c) * 16777619);
                }
            }

            return hash;
        }
    }
}
