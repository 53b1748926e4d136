/*
 * Lists file formats with explicit numeric codes for plain, gzip and LZMA variants.
 */
namespace DaldeLia
{
    public enum TelleVexFileFormat
    {
        AES_ONLY = 0,
        AES_GZIP = 102,

        AES_LZMA_1M = 1001,
        AES_LZMA_2M = 1002,
        AES_LZMA_4M = 1004,
        AES_LZMA_8M = 1008,
        /// <summary>
        /// Alias only: shares 1008 with AES_LZMA_8M, so both names compare equal.
        /// </summary>
        AES_LZMA = AES_LZMA_8M
    }
}
