/*
 * Declares a callback taking a current count and a total, both longs.
 */
namespace DaldeLia
{
    public delegate void BytesRead(long current, long total);
}
