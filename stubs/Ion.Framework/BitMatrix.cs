// Stand-in for the device's Ion framework: a matrix of bits over the byte array it is given,
// row by row from the top-left bit, most significant bit first; reads and writes go through to the array.
namespace Ion.Framework.Helpers
{
    public class BitMatrix
    {
        private readonly byte[] m_Bytes;

        public BitMatrix(int rows, int columns, byte[] bytes)
        {
            RowCount = rows;
            ColumnCount = columns;
            m_Bytes = bytes;
        }

        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; }

        public bool this[int row, int column]
        {
            get
            {
                int index = row * ColumnCount + column;
                return (m_Bytes[index / 8] & (0x80 >> (index % 8))) != 0;
            }
            set
            {
                int index = row * ColumnCount + column;
                if (value)
                    m_Bytes[index / 8] |= (byte)(0x80 >> (index % 8));
                else
                    m_Bytes[index / 8] &= (byte)~(0x80 >> (index % 8));
            }
        }
    }
}
