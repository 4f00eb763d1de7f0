// Stand-in for MSIWMIACPI2's byte extensions that read and set one bit of an EC register.
namespace MSIWMIACPI2
{
    public static class ByteExtensions
    {
        public static bool GetBit(this byte value, int bit) => (value & (1 << bit)) != 0;

        public static byte SetBit(this byte value, int bit, bool on) => (byte)(on ? value | (1 << bit) : value & ~(1 << bit));
    }
}
