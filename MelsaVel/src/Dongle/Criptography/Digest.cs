/*
 * Holds the four 32-bit words of an MD5 state, starting from the standard MD5 initial values, and
 * renders them as one 32-character uppercase hex string.
 */
namespace Dongle.Criptography
{
    internal sealed class Digest
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;

        public Digest()
        {
            // Default values.
            A = 0x67452301;
            B = 0xefcdab89;
            C = 0x98badcfe;
            D = 0x10325476;
        }

        public override string ToString()
        {
            // Each word goes through Md5Helper.ReverseByte, then is written as exactly eight
            // uppercase hex digits, padded with zeros.
            return
                Md5Helper.ReverseByte(A).ToString("X8") +
                Md5Helper.ReverseByte(B).ToString("X8") +
                Md5Helper.ReverseByte(C).ToString("X8") +
                Md5Helper.ReverseByte(D).ToString("X8");
        }
    }
}
