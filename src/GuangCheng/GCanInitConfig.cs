/*
 * Sequential-layout struct passed by ref to InitCAN, holding the acceptance code and mask, the
 * filter and mode bytes, and two timing bytes.
 */
using System.Runtime.InteropServices;

namespace CanLink.GuangCheng
{
    /// <summary>
    /// CAN 初始化配置结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GCanInitConfig
    {
        public uint AccCode;
        public uint AccMask;
        public uint Reserved;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }
}
