namespace AldeFen.Common.Devices.Usb
{
    //we need this static instance to be flexible to use from plugins
    //if it's null then plugins they should instantiate it themselves
    public class AldeFenBinaryInstance
    {
        private static AldeFenBinary _instance = null;
        private static object locker = new object();

        /// <summary>
        /// Both get and set lock so the reference is swapped atomically; the value may still be
        /// null, and BatchWriter does not check for that.
        /// </summary>
        public static AldeFenBinary Instance { get { lock (locker) { return _instance; } } set { lock (locker) { _instance = value; } } }
    }
}
