/*
 * Declares a callback taking an input size and an output size, both longs.
 */
namespace DaldeLia
{
    public delegate void OnProgress(long inSize, long outSize);
}
