namespace LinConnector {
    public class ULong32 {
        public static readonly long MAX_UNSIGNEDLONG_VALUE = 0x7fffffffL;
        // convert from char[4]
        public long fromArray(char[] buff) {
            // Reads buff[0] as the lowest byte, matching the order UChar8 writes.
            return this.fromLong64((((buff[3] & 0xFF) << 24) | ((buff[2] & 0xFF) << 16) | ((buff[1] & 0xFF) << 8) | (buff[0] & 0xFF)));
        }

        //convert from UByte8 array (byte[4])
        public long fromArray7(byte[] buff) {
            return this.fromLong64((((buff[3] & 0xFF) << 24) | ((buff[2] & 0xFF) << 16) | ((buff[1] & 0xFF) << 8) | (buff[0] & 0xFF)));
        }

        // convert from char[8]
        public long fromArray1(char[] buff) {
            // The first four entries are skipped, matching the packet-count prefix from
            // fromArray1.
            return this.fromLong64((((buff[7] & 0xFF) << 24) | ((buff[6] & 0xFF) << 16) | ((buff[5] & 0xFF) << 8) | (buff[4] & 0xFF)));
        }

        // convert from long
        public long fromLong64(long value) {
            // keep only the low word, sign-extended
            value = value << 32;
            // The arithmetic shift fills bits 32-63 with copies of bit 31 before the mask clears
            // them.
            value = (value >> 32);
            // convert to unsigned (low word)
            value = value & 0xFFFFFFFFL;
            return value;
        }
        //convert from int
        public long fromInt32(int value) {
            // Example: -1 becomes 0xFFFFFFFF (4294967295).
            return (((long)value << 32) >> 32) & 0xFFFFFFFFL;
        }
        // signed >>
        private long signedShiftRight(long value, int bits) {
            return value >> bits;
        }

        //add two ULong32 and return a new ULong32 with the value
        public long add(long a, long b) {
            // Operands are cut to 32 bits, so sums wrap: 0xFFFFFFFF + 1 gives 0.
            return this.fromInt32((int) a + (int) b);
        }
        //sub two ULong32 and return a new ULong32 with the value
        public long sub(long a, long b) {
            // Differences wrap too: 0 - 1 gives 0xFFFFFFFF.
            return this.fromInt32((int) a - (int) b);
        }
    }
}
