/*
 * Declares a delegate type taking a byte array and a count.
 */
namespace DaldeTia
{
    static class PtrDisplay
    {
        internal delegate void TypeDelegate_AsciiViewDisplay(byte[] _data, int _Nb);
    }
}
