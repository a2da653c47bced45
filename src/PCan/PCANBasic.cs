/*
 * Declares the part of the PCANBasic native API the code uses, along with its enums. These cover
 * bitrate codes, statuses, two GetValue parameters, device types and message types. Two sequential
 * structs marshal a frame and a channel description, and each extern uses EntryPoint to bind a C#
 * name to its CAN_ function. Two private externs sit behind public helpers that supply the buffer
 * byte size or a null timestamp pointer, so callers pass only a channel and their data.
 */
using System;
using System.Runtime.InteropServices;

namespace CanLink.PCan
{
    /// <summary>
    /// PCAN 波特率 (BTR0/BTR1)
    /// </summary>
    public enum TPCANBaudrate : ushort
    {
        /// <summary>
        /// These values are passed unchanged to Initialize; the enum names 14 rates, the count the
        /// PCan baud-rate test expects.
        /// </summary>
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_800K = 0x0016,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C,
        PCAN_BAUD_100K = 0x432F,
        PCAN_BAUD_95K = 0xC34E,
        PCAN_BAUD_83K = 0x852B,
        PCAN_BAUD_50K = 0x472F,
        PCAN_BAUD_47K = 0x1414,
        PCAN_BAUD_33K = 0x8B2F,
        PCAN_BAUD_20K = 0x532F,
        PCAN_BAUD_10K = 0x672F,
        PCAN_BAUD_5K = 0x7F7F,
    }

    /// <summary>
    /// PCAN 返回状态
    /// </summary>
    public enum TPCANStatus : uint
    {
        /// <summary>
        /// Only PCAN_ERROR_OK is zero, so a status can be checked against it alone. Codes the
        /// library returns that are not named here still convert to this enum as unnamed values.
        /// </summary>
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_QXMTFULL = 0x00080,
        PCAN_ERROR_ILLHW = 0x01400,
        PCAN_ERROR_ILLPARAMVAL = 0x08000,
        PCAN_ERROR_INITIALIZE = 0x4000000,
    }

    /// <summary>
    /// PCAN 参数
    /// </summary>
    public enum TPCANParameter : byte
    {
        PCAN_ATTACHED_CHANNELS_COUNT = 0x2A,
        PCAN_ATTACHED_CHANNELS = 0x2B,
    }

    /// <summary>
    /// PCAN 设备类型
    /// </summary>
    public enum TPCANDevice : byte
    {
        PCAN_NONE = 0,
        PCAN_PEAKCAN = 1,
        PCAN_ISA = 2,
        PCAN_DNG = 3,
        PCAN_PCI = 4,
        PCAN_USB = 5,
        PCAN_PCC = 6,
        PCAN_VIRTUAL = 7,
        PCAN_LAN = 8,
    }

    /// <summary>
    /// PCAN 消息类型
    /// </summary>
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        /// <summary>
        /// Only these two message types are named, so a frame is either standard (0x00) or extended
        /// (0x02) when built from this enum.
        /// </summary>
        PCAN_MESSAGE_EXTENDED = 0x02,
    }

    /// <summary>
    /// Can Message 结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        /// <summary>
        /// DATA must hold 8 bytes when marshalled, because ByValArray copies exactly that many
        /// inline after LEN.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] DATA;
    }

    /// <summary>
    /// 硬件通道信息
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct TPCANChannelInformation
    {
        public ushort channel_handle;
        public TPCANDevice device_type;
        public byte controller_number;
        public uint device_features;
        /// <summary>
        /// The name is a fixed inline 33-byte ANSI buffer, taking its encoding from CharSet.Ansi on
        /// the struct. This keeps Marshal.SizeOf constant for the array overload below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string device_name;
        public uint device_id;
        public uint channel_condition;
    }

    /// <summary>
    /// PCAN-Basic 驱动接口
    /// </summary>
    public static class PCANBasic
    {
        private const string DllName = "PCANBasic";

        /// <summary>
        /// Scalar form, in which the caller states bufferLength for the single uint.
        /// </summary>
        [DllImport(DllName, EntryPoint = "CAN_GetValue")]
        public static extern TPCANStatus GetValue(ushort channel, TPCANParameter parameter, out uint buffer, uint bufferLength);

        [DllImport(DllName, EntryPoint = "CAN_GetValue")]
        private static extern TPCANStatus GetValue(ushort channel, TPCANParameter parameter, [In, Out] TPCANChannelInformation[] buffer, uint bufferLength);

        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, TPCANChannelInformation[] buffer)
        {
            // Byte size is array length times the marshalled entry size; for example, 3 entries
            // pass 3 * Marshal.SizeOf<TPCANChannelInformation>(). [In, Out] copies the entries the
            // library fills back into the caller's array.
            return GetValue(channel, parameter, buffer, (uint)(buffer.Length * Marshal.SizeOf<TPCANChannelInformation>()));
        }

        [DllImport(DllName, EntryPoint = "CAN_Initialize")]
        public static extern TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate);

        [DllImport(DllName, EntryPoint = "CAN_Uninitialize")]
        public static extern TPCANStatus Uninitialize(ushort channel);

        [DllImport(DllName, EntryPoint = "CAN_Read")]
        private static extern TPCANStatus Read(ushort channel, out TPCANMsg message, IntPtr timestamp);

        public static TPCANStatus Read(ushort channel, out TPCANMsg message)
        {
            // IntPtr.Zero is passed as the timestamp pointer, so no timestamp buffer is offered to
            // the library.
            return Read(channel, out message, IntPtr.Zero);
        }

        /// <summary>
        /// The message goes by reference, so DATA must already be an 8-byte array.
        /// </summary>
        [DllImport(DllName, EntryPoint = "CAN_Write")]
        public static extern TPCANStatus Write(ushort channel, ref TPCANMsg message);
    }
}
