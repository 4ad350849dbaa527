// Stand-in for the device's Ion framework: PackBits run-length coding. A header byte n of 0..127 is followed
// by n + 1 literal bytes; one of -1..-127 by one byte repeated 1 - n times; -128 is skipped.
namespace Ion.Framework.Helpers
{
    public static class Packbits
    {
        public static int Pack(byte[] source, byte[] destination)
        {
            int read = 0;
            int written = 0;
            while (read < source.Length)
            {
                int run = 1;
                while (read + run < source.Length && run < 128 && source[read + run] == source[read])
                    run++;
                if (run > 1)
                {
                    destination[written++] = (byte)(1 - run);
                    destination[written++] = source[read];
                    read += run;
                    continue;
                }
                int literal = 1;
                while (read + literal < source.Length && literal < 128
                    && (read + literal + 1 >= source.Length || source[read + literal] != source[read + literal + 1]))
                    literal++;
                destination[written++] = (byte)(literal - 1);
                for (int i = 0; i < literal; i++)
                    destination[written++] = source[read++];
            }
            return written;
        }

        public static int Unpack(byte[] source, byte[] destination)
        {
            int read = 0;
            int written = 0;
            while (read < source.Length && written < destination.Length)
            {
                int header = (sbyte)source[read++];
                if (header >= 0)
                {
                    for (int i = 0; i <= header && read < source.Length && written < destination.Length; i++)
                        destination[written++] = source[read++];
                }
                else if (header != -128 && read < source.Length)
                {
                    byte value = source[read++];
                    for (int i = 0; i < 1 - header && written < destination.Length; i++)
                        destination[written++] = value;
                }
            }
            return written;
        }
    }
}
