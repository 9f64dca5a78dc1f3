namespace LinConnector
{
    /// <summary>
    /// Decoder. Holds the packet count that UChar8.fromArray1 puts before its bytes.
    /// </summary>
    public class Decoder
    {
        private static Decoder _instance;
        private long _pCount;

        public static Decoder GetInstance()
        {
            if (_instance == null)
            {
                _instance = new Decoder();
            }
            return _instance;
        }

        public long GetPCount()
        {
            return _pCount;
        }
    }
}
