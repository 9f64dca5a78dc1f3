/*
 * Unpacks 32-bit words and bytes into char or byte arrays, one 8-bit value per element, lowest
 * byte first. Each word yields four elements, and the byte-array overloads copy values one to one.
 * One variant also prepends the packet count, read from the Decoder singleton, as four more
 * little-endian bytes.
 */
namespace LinConnector
{
    public class UChar8
    {
        // ULong32 buff[] to char[] charBuff[]
        public char[] fromArray(long[] buff) {
            // The output is four times the input length, and bits above 31 of each long are
            // dropped. For example, 0x12345678 gives 0x78, 0x56, 0x34, 0x12.
            char[] chars = new char[buff.Length * 4];
            for (int i = 0; i < buff.Length; i++) {
                chars[i * 4] = (char) (buff[i] & 0xFF);
                chars[i * 4 + 1] = (char) ((buff[i] >> 8) & 0xFF);
                chars[i * 4 + 2] = (char) ((buff[i] >> 16) & 0xFF);
                chars[i * 4 + 3] = (char) ((buff[i] >> 24) & 0xFF);
            }
            return chars;
        }

        // ULong32 buff[] to char[] charBuff[]
        public char[] fromArray(long[] buff, char[] charBuff){
            // The caller must supply charBuff of at least four times buff.Length, or an index goes
            // out of range. The array is filled in place and returned.
            for (int i = 0; i < buff.Length; i++){
                charBuff[i * 4] = (char) (buff[i] & 0xFF);
                charBuff[i * 4 + 1] = (char) ((buff[i] >> 8) & 0xFF);
                charBuff[i * 4 + 2] = (char) ((buff[i] >> 16) & 0xFF);
                charBuff[i * 4 + 3] = (char) ((buff[i] >> 24) & 0xFF);
            }
            return charBuff;
        }

        // ULong32 buff[] to byte[] charBuff[]
        public byte[] fromArray7(long[] buff, byte[] charBuff) {
            for (int i = 0; i < buff.Length; i++) {
                charBuff[i * 4] = (byte) (buff[i] & 0xFF);
                charBuff[i * 4 + 1] = (byte) ((buff[i] >> 8) & 0xFF);
                charBuff[i * 4 + 2] = (byte) ((buff[i] >> 16) & 0xFF);
                charBuff[i * 4 + 3] = (byte) ((buff[i] >> 24) & 0xFF);
            }
            return charBuff;
        }

        // UByte8 byte[] to char[] charBuff[], prefixed with the packet count
        public char[] fromArray1(byte[] buff) {
            char[] chars = new char[buff.Length + 4];
            // GetPCount is called once per byte, so the four bytes come from four separate reads
            // of the count.
            chars[0] = (char) (Decoder.GetInstance().GetPCount() & 0xFF);
            chars[1] = (char) ((Decoder.GetInstance().GetPCount() >> 8) & 0xFF);
            chars[2] = (char) ((Decoder.GetInstance().GetPCount() >> 16) & 0xFF);
            chars[3] = (char) ((Decoder.GetInstance().GetPCount() >> 24) & 0xFF);

            for (int i = 0; i < buff.Length; i++) {
                chars[i + 4] = (char) buff[i];
            }
            return chars;
        }

        // UByte8 byte[] to char[] charBuff[]
        public char[] fromArray(byte[] buff) {
            char[] chars = new char[buff.Length];
            for (int i = 0; i < buff.Length; i++) {
                // Each char holds the byte value, from 0 to 255.
                chars[i] = (char) (buff[i] & 0xFF);
            }
            return chars;
        }
        // UByte8 byte[buff] to char[] data
        public char[] fromArray(byte[] buff,char[] data,int size){
            // Only the first size bytes are copied, so size must not exceed either array's length.
            for (int i = 0; i < size; i++){
                data[i] = (char) (buff[i] & 0xFF);
            }
            return data;
        }

        public char fromUByte8(byte value) {
            return (char) (((value) & 0xFF));
        }

        public char[] fromULong32(long value) {
            return new[] {
                (char) ((value & 0xFF)),
                (char) (((value >> 8) & 0xFF)),
                (char) (((value >> 16) & 0xFF)),
                (char) (((value >> 24) & 0xFF))
            };
        }
    }
}
