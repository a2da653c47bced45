/*
 * P/Invoke declarations for the ECanVci64 native library. Each call addresses a device by type and
 * index, and each channel by canIndex. InitCAN takes a GCanInitConfig by ref. Receive and Transmit
 * move GCanMsg frames through out and ref with a length argument, and report their result as a
 * GCanConnectStatus.
 */
using System.Runtime.InteropServices;

namespace CanLink.GuangCheng
{
    /// <summary>
    /// GCAN驱动返回状态
    /// </summary>
    public enum GCanConnectStatus : uint
    {
        /// <summary>
        /// Only 0 and 1 are named, so a Receive or Transmit frame count above 1 converts to an
        /// unnamed value rather than STATUS_OK.
        /// </summary>
        STATUS_ERR = 0,
        STATUS_OK = 1,
    }

    /// <summary>
    /// GCAN驱动接口 (ECanVci64)
    /// </summary>
    public static class GCanConnectApi
    {
        /// <summary>
        /// No file extension is given, so the runtime's native library probing adds the platform's
        /// usual suffix.
        /// </summary>
        private const string DllName = "ECanVci64";

        [DllImport(DllName)]
        public static extern GCanConnectStatus OpenDevice(uint deviceType, uint deviceIndex, uint reserved);

        [DllImport(DllName)]
        public static extern GCanConnectStatus CloseDevice(uint deviceType, uint deviceIndex);

        /// <summary>
        /// The config is passed by reference, so its sequential field order is the layout the
        /// library reads.
        /// </summary>
        [DllImport(DllName)]
        public static extern GCanConnectStatus InitCAN(uint deviceType, uint deviceIndex, uint canIndex, ref GCanInitConfig initConfig);

        [DllImport(DllName)]
        public static extern GCanConnectStatus StartCAN(uint deviceType, uint deviceIndex, uint canIndex);

        /// <summary>
        /// 返回值为接收到的帧数, 一帧即 STATUS_OK, 没有帧即 STATUS_ERR
        /// </summary>
        [DllImport(DllName)]
        public static extern GCanConnectStatus Receive(uint deviceType, uint deviceIndex, uint canIndex, out GCanMsg receive, uint length, uint waitTime);

        /// <summary>
        /// 返回值为发送成功的帧数
        /// </summary>
        [DllImport(DllName)]
        public static extern GCanConnectStatus Transmit(uint deviceType, uint deviceIndex, uint canIndex, ref GCanMsg send, uint length);
    }
}
