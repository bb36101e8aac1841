// Stand-in for the PC/SC card-reader library PCSC (a device): just the members SmartCardUtil
// uses. There is no card reader here, so every transmit answers NoSmartcard.
using System;

namespace PCSC
{
    public enum Error
    {
        Success,
        NoSmartcard
    }

    public class SCardReader
    {
        public int ActiveProtocol { get; set; }

        public Error Transmit(IntPtr sendPci, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            receiveBuffer = new byte[0];
            return Error.NoSmartcard;
        }
    }

    public static class SCardPCI
    {
        public static IntPtr GetPci(int protocol)
        {
            return IntPtr.Zero;
        }
    }

    public static class Iso7816
    {
        public class InvalidApduException : Exception
        {
            public InvalidApduException(string message) : base(message)
            {
            }
        }
    }
}
