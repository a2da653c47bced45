/*
 * Marshals one frame for the ECanVci64 Receive and Transmit calls. Data and Reserved are
 * ByValArray fields laid out inline, so they must be allocated at exactly 8 and 3 bytes. Create
 * builds such a message from a caller's array.
 */
using System;
using System.Runtime.InteropServices;

namespace CanLink.GuangCheng
{
    /// <summary>
    /// Can Message 结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GCanMsg
    {
        public uint ID;
        public uint TimeStamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;

        /// <summary>
        /// 扩展帧标识  1=扩展帧 0=标准帧
        /// </summary>
        public byte ExternFlag;
        public byte DataLen;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved;

        /// <summary>
        /// 创建 GCanMsg 实例
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="dataLen"></param>
        /// <param name="isExtended"></param>
        /// <returns></returns>
        public static GCanMsg Create(uint id, byte[] data, byte dataLen, bool isExtended)
        {
            var message = new GCanMsg
            {
                ID = id,
                Data = new byte[8],
                Reserved = new byte[3],
            };
            // Copies only dataLen bytes into a zeroed 8-byte buffer; for example, 3 source bytes
            // with dataLen 2 give {b0, b1, 0, 0, 0, 0, 0, 0}. If dataLen exceeds 8 or data.Length,
            // Array.Copy throws ArgumentException.
            Array.Copy(data, message.Data, dataLen);
            message.DataLen = dataLen;
            // ExternFlag is the only frame-type field set here, so RemoteFlag, SendType and
            // TimeFlag stay 0.
            message.ExternFlag = isExtended ? (byte)1 : (byte)0;
            return message;
        }
    }
}
