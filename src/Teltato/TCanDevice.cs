/*
 * P/Invoke declarations for the USB2XXX native library. Device calls on TCanUsbDevice scan, open
 * and close by integer handle. CAN calls on TCanDevice take a handle plus a canIndex. TCanInitInfo
 * is the sequential struct that CAN_GetCANSpeedArg takes by ref with a bit/s value, and that
 * CAN_Init takes by ref.
 */
using System;
using System.Runtime.InteropServices;

namespace CanLink.Teltato
{
    /// <summary>
    /// CAN 初始化配置结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TCanInitInfo
    {
        public uint CAN_BRP;
        public byte CAN_SJW;
        public byte CAN_BS1;
        public byte CAN_BS2;
        public byte CAN_Mode;
        public byte CAN_ABOM;
        public byte CAN_NART;
        public byte CAN_RFLM;
        public byte CAN_TXFP;
    }

    /// <summary>
    /// USB 设备驱动接口 (USB2XXX)
    /// </summary>
    public class TCanUsbDevice
    {
        /// <summary>
        /// An int[] is blittable, so it is pinned during the call and anything the library writes
        /// into it is visible to the caller.
        /// </summary>
        [DllImport("USB2XXX")]
        public static extern int USB_ScanDevice(int[] devHandle);

        [DllImport("USB2XXX")]
        public static extern bool USB_OpenDevice(int devHandle);

        [DllImport("USB2XXX")]
        public static extern bool USB_CloseDevice(int devHandle);
    }

    /// <summary>
    /// CAN 驱动接口 (USB2XXX)
    /// </summary>
    public class TCanDevice
    {
        [DllImport("USB2XXX")]
        public static extern int CAN_GetCANSpeedArg(int devHandle, ref TCanInitInfo canConfig, uint speedBps);

        [DllImport("USB2XXX")]
        public static extern int CAN_Init(int devHandle, byte canIndex, ref TCanInitInfo canConfig);

        /// <summary>
        /// Frames go as an array with an explicit count, so sendMsgNum must not exceed the array
        /// length.
        /// </summary>
        [DllImport("USB2XXX")]
        public static extern int CAN_SendMsg(int devHandle, byte canIndex, TCanMsg[] canSendMsg, uint sendMsgNum);

        /// <summary>
        /// Takes a raw IntPtr and its byte size. The caller allocates the unmanaged buffer, reads
        /// frames out of it with Marshal and frees it.
        /// </summary>
        [DllImport("USB2XXX")]
        public static extern int CAN_GetMsgWithSize(int devHandle, byte canIndex, IntPtr canGetMsg, int bufferSize);
    }
}
