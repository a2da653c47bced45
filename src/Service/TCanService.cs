/*
 * Drives a USB CAN adapter through the TCan native calls, with speed arguments for each opened
 * channel derived from the configured rates. Once connected, a pool-thread loop drains channel 0
 * in batches through an unmanaged buffer, raises ReadCanDataFirstEvent with each non-empty batch
 * and then waits for the configured interval. Sends go to channel 0 or 1 depending on the method
 * called. Open, close and config updates take lockObject; the read loop and the sends read the
 * flags and DevHandle without it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CanLink.Teltato;

namespace CanLink.Service
{
    /// <summary>
    /// Driver for Teltato USB2XXX adapters. It opens only the first device found and initialises
    /// CAN channel 0, and channel 1 when the config opens it; only channel 0 is read.
    /// </summary>
    public class TCanService : CanConnectInterface, IDisposable
    {
        // 实现必要的属性和事件
        public IBaudrateApiInterface Baudrate => baudrateApi;
        public bool IsCanConnect => isConnected;
        public bool IsReadCanData => isReading;
        /// <summary>
        /// Setting the interval clamps it to at least 300 ms, so 100 becomes 300 and 500 stays 500.
        /// It is stored in deviceConfig, so a later UpdateConfig or open replaces it, and the read
        /// loop reads it before each wait.
        /// </summary>
        public int ReadCanDataInterval
        {
            get => deviceConfig.ReadCanDataInterval;
            set => deviceConfig.ReadCanDataInterval = Math.Max(300, value);
        }

        public Action<List<CanMessage>>? ReadCanDataFirstEvent { get; set; }
        public Action<List<CanMessage>>? ReadCanDataSecondEvent { get; set; }
        public Action<CanMessage>? SendCanDataFirstEvent { get; set; }
        public Action<CanMessage>? SendCanDataSecondEvent { get; set; }

        private readonly object lockObject = new();
        private readonly TCanBaudrateApi baudrateApi = new();
        /// <summary>
        /// Device index from the scan, set only after every channel has initialised and reset to 0
        /// on close.
        /// </summary>
        private int DevHandle = 0;
        private bool isConnected = false;
        private bool isDisposed = false;
        private bool isReading = false;
        private bool shouldStopReading = false;
        /// <summary>
        /// Incremented by each StartReadCanData; a read loop runs only while its id is the current
        /// one.
        /// </summary>
        private int readLoopId = 0;
        private CanUniversalConfig deviceConfig;

        //缓存池管理
        private readonly ConcurrentQueue<List<CanMessage>> messagePool;
        private const int MAX_POOL_SIZE = 10;

        public TCanService()
        {
            messagePool = new ConcurrentQueue<List<CanMessage>>();
            for (int i = 0; i < MAX_POOL_SIZE; i++)
            {
                messagePool.Enqueue(new List<CanMessage>(200));
            }
        }

        #region【主要功能函数】
        #region【基础设置功能函数】
        /// <summary>
        /// 获取消息列表
        /// </summary>
        /// <returns></returns>
        private List<CanMessage> GetMessageList()
        {
            // An empty pool gives a fresh list of capacity 200, so the pool limits reuse, not how
            // many lists exist.
            if (messagePool.TryDequeue(out var list))
            {
                list.Clear();  // 确保清空旧数据
                return list;
            }
            return new List<CanMessage>(200);
        }
        /// <summary>
        /// 返回消息列表
        /// </summary>
        /// <param name="list"></param>
        private void ReturnMessageList(List<CanMessage> list)
        {
            // A list returned when the pool already holds ten is dropped.
            if (messagePool.Count < MAX_POOL_SIZE) { messagePool.Enqueue(list); }
        }
        /// <summary>
        /// 更新设备配置
        /// </summary>
        /// <param name="config"></param>
        public void UpdateConfig(CanUniversalConfig config)
        {
            // The read loop picks up the new config on its next pass, since it reads deviceConfig
            // before each wait.
            lock (lockObject) { deviceConfig = config; }
        }

        /// <summary>
        /// 打开CAN连接
        /// </summary>
        public async Task OpenConnectAsync(CanUniversalConfig config)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(TCanService)); }
            await Task.Run(() =>
            {
                lock (lockObject)
                {
                    if (isConnected) { return; }
                    var devIdx = ScanTCanDevice();
                    // The scan gives an empty array when it finds no device.
                    if (devIdx == null || devIdx.Length == 0) { throw new Exception("未找到TCAN设备"); }
                    // Only the first scanned device is opened; any other entries in the
                    // twenty-slot scan array are ignored.
                    if (!TCanUsbDevice.USB_OpenDevice(devIdx[0])) { throw new Exception("设备打开失败"); }
                    // One init struct serves both channels; each pass hands it to
                    // CAN_GetCANSpeedArg again before CAN_Init.
                    TCanInitInfo init = new();
                    // Channel 0 runs at the first rate, and channel 1, when it is opened, at the
                    // second. A failure closes the device again before it throws.
                    for (byte canIndex = 0; canIndex < (config.IsOpenCanSecond ? 2 : 1); canIndex++)
                    {
                        var baudrate = canIndex == 0 ? config.CanFirstBaudrate : config.CanSecondBaudrate;
                        // A nonzero return from either native call counts as failure.
                        if (TCanDevice.CAN_GetCANSpeedArg(devIdx[0], ref init, baudrateApi.GetBaudrateParamByInt(baudrate)) != 0)
                        {
                            TCanUsbDevice.USB_CloseDevice(devIdx[0]);
                            throw new Exception("Can通讯波特率获取异常");
                        }
                        init.CAN_Mode = 0x80;
                        if (TCanDevice.CAN_Init(devIdx[0], canIndex, ref init) != 0)
                        {
                            TCanUsbDevice.USB_CloseDevice(devIdx[0]);
                            throw new Exception("Can配置初始化异常");
                        }
                    }
                    DevHandle = devIdx[0];
                    deviceConfig = config;
                    isConnected = true;
                    // The read loop starts only after isConnected is set, because StartReadCanData
                    // throws when not connected.
                    if (config.IsReadCanData) { StartReadCanData(); }
                }
            });
        }
        /// <summary>
        /// 关闭CAN连接
        /// </summary>
        public async Task CloseConnectAsync()
        {
            await Task.Run(() =>
            {
                lock (lockObject)
                {
                    if (!isConnected) { return; }
                    StopReadCanData();
                    isConnected = false;
                    isReading = false;
                    shouldStopReading = true;
                    // The flags are cleared before the device is closed, so the read loop sees
                    // isConnected false on its next check.
                    TCanUsbDevice.USB_CloseDevice(DevHandle);
                    DevHandle = 0;
                }
            }).ConfigureAwait(false);
        }
        #endregion

        #region【读取数据相关功能】
        /// <summary>
        /// 开始读取CAN数据
        /// </summary>
        public void StartReadCanData()
        {
            if (!IsCanConnect) { throw new InvalidOperationException("TCAN通讯连接未打开"); }
            if (isReading) { throw new InvalidOperationException("CAN数据读取任务已在运行中"); }
            isReading = true;
            shouldStopReading = false;
            // The loop runs on a pool thread, as PCanService's does, so the open returns. A loop
            // left from before a close ends once a newer loop has started.
            var loopId = ++readLoopId;
            Task.Run(() => ReadCanDataLoop(loopId));
        }

        /// <summary>
        /// CAN数据读取循环
        /// </summary>
        private void ReadCanDataLoop(int loopId)
        {
            List<CanMessage> msgList = null;
            try
            {
                while (IsCanConnect && !shouldStopReading && loopId == readLoopId)
                {
                    msgList = GetMessageList();
                    // Each pass allocates a fresh 1024-slot array and a matching unmanaged buffer,
                    // which the inner finally frees even when the read throws.
                    TCanMsg[] can_msg = new TCanMsg[1024];
                    IntPtr CanPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TCanMsg)) * can_msg.Length);
                    try
                    {
                        // Reads channel 0 only; the return is taken as the number of frames copied
                        // into the buffer, and a negative value as an error.
                        var recvNum = TCanDevice.CAN_GetMsgWithSize(DevHandle, 0, CanPtr, can_msg.Length);
                        // The throw ends the loop; the outer finally resets isReading, and the
                        // exception stays in the task that nobody observes.
                        if (recvNum < 0) { throw new Exception("Can消息读取异常"); }
                        else if (recvNum >= 1)
                        {
                            for (int i = 0; i < recvNum; ++i)
                            {
                                // Frame i starts i struct sizes into the buffer, so frame 2 of a
                                // batch is read from CanPtr plus twice Marshal.SizeOf(TCanMsg).
                                can_msg[i] = (TCanMsg)Marshal.PtrToStructure(CanPtr + i * Marshal.SizeOf(typeof(TCanMsg)), typeof(TCanMsg));
                                msgList.Add(CanMessage.Create(can_msg[i].ID,
                                    can_msg[i].Data,
                                    can_msg[i].DataLen,
                                    can_msg[i].ExternFlag == 1));
                            }
                            // A list handed to the handler never goes back to the pool, so the
                            // handler can keep it; only an empty last list goes back when the loop
                            // ends.
                            ReadCanDataFirstEvent?.Invoke(msgList);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(CanPtr);
                    }
                    // Blocks this pool thread for the interval; a stop request or a close is
                    // noticed only after the wait ends.
                    Task.Delay(deviceConfig.ReadCanDataInterval).Wait();
                }
            }
            finally
            {
                // A stale loop leaves isReading alone so it does not clear the flag of a newer
                // loop.
                if (loopId == readLoopId) { isReading = false; }
                if (msgList?.Count == 0)
                {
                    ReturnMessageList(msgList);
                }
            }
        }

        /// <summary>
        /// 停止读取数据
        /// </summary>
        public void StopReadCanData()
        {
            shouldStopReading = true; // 不等待任务完成，防止UI卡顿
        }
        #endregion

        #region【发送数据相关功能】
        /// <summary>
        /// 异步发送CAN报文到第一通道
        /// </summary>
        /// <param name="msg">要发送的CAN报文</param>
        /// <returns>异步任务</returns>
        public async Task SendCanMsgFirstAsync(CanMessage msg)
        {
            // Channel 0 here, 1 in SendCanMsgSecondAsync; the event fires only after the send
            // succeeded, since a failure throws first.
            await SendCanMsgAsync(msg, 0);
            SendCanDataFirstEvent?.Invoke(msg);
        }

        /// <summary>
        /// 异步发送CAN报文到第二通道
        /// </summary>
        /// <param name="msg">要发送的CAN报文</param>
        /// <returns>异步任务</returns>
        public async Task SendCanMsgSecondAsync(CanMessage msg)
        {
            await SendCanMsgAsync(msg, 1);
            SendCanDataSecondEvent?.Invoke(msg);
        }

        /// <summary>
        /// 异步发送CAN报文到指定通道
        /// </summary>
        /// <param name="msg">要发送的CAN报文</param>
        /// <param name="canIndex">通道索引：0=CAN1, 1=CAN2</param>
        /// <returns>异步任务</returns>
        private async Task SendCanMsgAsync(CanMessage msg, byte canIndex)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(TCanService)); }
            await Task.Run(() =>
            {
                if (!IsCanConnect) { throw new InvalidOperationException("CAN通信驱动未打开"); }
                TCanMsg tCanMsg = TCanMsg.Create(msg.ID, msg.Data, msg.DataLen, msg.IsExtended);
                TCanMsg[] can_msg = new TCanMsg[1] { tCanMsg };
                // CAN_SendMsg returns how many frames went out; anything but 1 is treated as a
                // failure.
                if (TCanDevice.CAN_SendMsg(DevHandle, canIndex, can_msg, 1) != 1) { throw new Exception("Can消息发送异常"); }
            });
        }

        #endregion
        public void Dispose()
        {
            if (!isDisposed)
            {
                // Only a connected instance closes the device; isDisposed then makes later opens
                // and sends throw.
                if (isConnected) { CloseConnectAsync().Wait(); }
                isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }

        ~TCanService()
        {
            // The finalizer runs the same path; SuppressFinalize in Dispose keeps it from running
            // after an explicit Dispose.
            Dispose();
        }
        #endregion
        #region【基础私有功能函数】
        /// <summary>
        /// When the scan reports any device, the whole twenty-slot array is returned rather than
        /// just the found entries, so callers rely only on index 0.
        /// </summary>
        private int[] ScanTCanDevice()
        {
            int[] deviceArray = new int[20];
            if (TCanUsbDevice.USB_ScanDevice(deviceArray) <= 0) { return Array.Empty<int>(); }
            return deviceArray;
        }
        #endregion
    }
}
