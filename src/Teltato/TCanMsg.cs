using System;
using System.Runtime.InteropServices;

namespace CanLink.Teltato
{
    /// <summary>
    /// Can Message 结构
    /// </summary>
    public struct TCanMsg
    {
        /// <summary>
        /// CAN ID
        /// <para>
        ///（1）CAN ID 为一个 32 位的无符号整形数,CAN ID 为几就在对应的位
        ///写 1 不论设备是接收还是发送，这个域对应的位置为 1 就表
        ///明本帧报文使用的是扩展帧格式，否则发送的是标准帧格式。
        ///</para>
        /// </summary>
        public uint ID;

        /// <summary>
        /// 可选时间戳， 仅使用无符号整数低位(TimeStampHighByte为时间戳高位 读取返回值此域可忽略不使用)
        /// </summary>
        public uint TimeStamp;

        /// <summary>
        /// 远程帧标示 以下域表示 1=远程帧 0=数据帧
        /// </summary>
        public byte RemoteFlag;

        /// <summary>
        /// 扩展帧标识  1=扩展帧 0=标准帧
        /// </summary>
        public byte ExternFlag;

        /// <summary>
        /// 数据长度表示
        /// </summary>
        public byte DataLen;

        /// <summary>
        /// 数据
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
        public byte[] Data;

        /// <summary>
        /// 时间戳高位
        /// </summary>
        public byte TimeStampHigh;

        /// <summary>
        /// 创建 TCanMsg 实例
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="dataLen"></param>
        /// <returns></returns>
        public static TCanMsg Create(uint id, byte[] data, byte dataLen, bool isExternFlag = true)
        {
            // Data always gets 8 bytes to match SizeConst, whatever dataLen is. Bytes past dataLen
            // stay zero.
            var message = new TCanMsg
            {
                ID = id,
                Data = new byte[8],
            };

            // A dataLen above 8, or beyond the length of data, makes Array.Copy throw.
            Array.Copy(data, message.Data, dataLen);
            message.DataLen = dataLen;
            // Extended writes 1 and standard writes 0. This factory defaults to extended, while
            // CanMessage.Create defaults to standard. RemoteFlag and TimeStamp stay 0.
            message.ExternFlag = isExternFlag ? (byte)1 : (byte)0;

            return message;
        }
    }
}
