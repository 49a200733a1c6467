using System;
using AldeFen.Common.Devices.Usb.Interfaces;
using MsgCodes = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using System.Text;

namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// This is meant as a flexible - self parsing - message class.
    /// It can then be used within customer driven .NET apps, as a standard
    /// C# object.  
    /// </summary>
    public class Message
    {
        public MsgCodes.DelBinMessages MessageCode;
        public Byte[] Data;

        #region Value Accessors
        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 give 0x1234, which is 4660.
        /// </summary>
        public ushort GetValue16(int offset)
        {
            return (ushort)(Data[offset] + (Data[offset + 1] * 256));
        }

        /// <summary>
        /// Low word first: words 1 and 2 give 1 + 2*65536 = 131073.
        /// </summary>
        public uint GetValue32(int offset)
        {
            uint low, high;
            low = GetValue16(offset);
            high = GetValue16(offset + 2);
            return low + (high * 65536);   // 2^16
        }

        /// <summary>
        /// Copies exactly maxLen bytes and trims only trailing NULs.
        /// </summary>
        public String GetString(int offset, int maxLen)
        {
            byte[] strBytes = new byte[maxLen];
            Array.Copy(Data, offset, strBytes, 0, maxLen);
            return Encoding.ASCII.GetString(strBytes, 0, maxLen).TrimEnd('\0');
        }
        #endregion
    }
}
