/*
 * Drives a PCAN adapter through PCANBasic: opening scans the attached channels, takes the first
 * one listed, reads its handle back out of the display name and initialises it at the first
 * configured baud rate. Once connected, a polling task reads one frame at a time and raises
 * ReadCanDataFirstEvent, while both send methods write through that one handle. Opening, closing
 * and config updates take lockObject; the read task and the sends read the connection flags
 * without it.
 */
using System.Collections.Concurrent;
using CanLink.PCan;

namespace CanLink.Service
{
    public class PCanService : CanConnectInterface, IDisposable
    {
        // 实现必要的属性和事件
        public IBaudrateApiInterface Baudrate => baudrateApi;
        public bool IsCanConnect => isConnected;
        public bool IsReadCanData => isReading;

        // CAN数据读取事件
        public Action<List<CanMessage>>? ReadCanDataFirstEvent { get; set; }
        public Action<List<CanMessage>>? ReadCanDataSecondEvent { get; set; }
        // CAN数据发送事件
        public Action<CanMessage>? SendCanDataFirstEvent { get; set; }
        public Action<CanMessage>? SendCanDataSecondEvent { get; set; }


        private readonly object lockObject = new();
        private bool isConnected = false;
        private bool isDisposed = false;
        private bool isReading = false;
        private bool shouldStopReading = false;
        /// <summary>
        /// Incremented by each StartReadCanData; a read loop keeps running only while its id is the
        /// current value.
        /// </summary>
        private int readLoopId = 0;
        private CanUniversalConfig deviceConfig;
        private readonly PCanBaudrateApi baudrateApi = new();
        /// <summary>
        /// Filled by ScanDevice with names from FormatChannelName; OpenConnectAsync reads the
        /// handle back out of the first entry.
        /// </summary>
        private readonly List<string> m_ChannelList = new List<string>();
        private ushort m_PcanHandle;

        private TPCANBaudrate m_Baudrate;

        //缓存池管理
        private readonly ConcurrentQueue<List<CanMessage>> messagePool;
        private const int MAX_POOL_SIZE = 10;

        public PCanService()
        {
            messagePool = new ConcurrentQueue<List<CanMessage>>();
            for (int i = 0; i < MAX_POOL_SIZE; i++)
            {
                messagePool.Enqueue(new List<CanMessage>(200));
            }
        }

        #region【主要功能函数】
        /// <summary>
        /// 获取消息列表
        /// </summary>
        /// <returns></returns>
        private List<CanMessage> GetMessageList()
        {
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
            // A list returned when the pool already holds ten is dropped and left to the garbage
            // collector.
            if (messagePool.Count < MAX_POOL_SIZE) { messagePool.Enqueue(list); }
        }
        /// <summary>
        /// 更新设备配置
        /// </summary>
        /// <param name="config"></param>
        public void UpdateConfig(CanUniversalConfig config)
        {
            lock (lockObject) { deviceConfig = config; }
        }
        /// <summary>
        /// 扫描PCAN设备
        /// </summary>
        private void ScanDevice()
        {
            // 第一步：查询硬件通道总数
            m_ChannelList.Clear();
            uint channelCount;
            // The count is read as a four-byte uint; when this query fails the channel list stays
            // empty and OpenConnectAsync reports that no device was found.
            if (PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT, out channelCount, 4) == TPCANStatus.PCAN_ERROR_OK)
            {
                // 第二步：接收全部通道硬件信息
                TPCANChannelInformation[] hardwareInfo = new TPCANChannelInformation[channelCount];
                if (PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS, hardwareInfo) == TPCANStatus.PCAN_ERROR_OK)
                {
                    // 第三步：遍历存在的硬件通道，将其添加到列表中
                    foreach (var hardwareChannel in hardwareInfo)
                    {
                        // Only channels whose channel_condition has its lowest bit set are listed,
                        // in the order PCANBasic returned them.
                        if ((hardwareChannel.channel_condition & 1u) == 1u)
                        {
                            // The lowest bit of device_features selects the FD form of the name.
                            var isFd = (hardwareChannel.device_features & 1u) == 1u;
                            var channelName = FormatChannelName(hardwareChannel.channel_handle, isFd);
                            m_ChannelList.Add(channelName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles below 0x100 keep the device in the high four bits and the channel in the low
        /// four; larger handles split into high byte and low byte. For 0x51 this gives
        /// (TPCANDevice)5, channel 1 and "(51h)"; for 0x511 it gives channel 17 and "(511h)".
        /// </summary>
        private string FormatChannelName(ushort handle, bool isFD)
        {
            TPCANDevice devDevice;
            byte byChannel;
            if (handle < 0x100)
            {
                devDevice = (TPCANDevice)(handle >> 4);
                byChannel = (byte)(handle & 0xF);
            }
            else
            {
                devDevice = (TPCANDevice)(handle >> 8);
                byChannel = (byte)(handle & 0xFF);
            }
            // X2 pads to at least two hex digits, so 0x5 prints as "05h"; the parentheses and the
            // trailing h are what OpenConnectAsync parses.
            return isFD ? $"{devDevice}:FD {byChannel} ({handle:X2}h)" : $"{devDevice} {byChannel} ({handle:X2}h)";
        }

        /// <summary>
        /// 打开CAN连接
        /// </summary>
        /// <param name="config">连接配置</param>
        /// <returns>异步任务</returns>
        public async Task OpenConnectAsync(CanUniversalConfig config)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(PCanService)); }
            await Task.Run(() =>
            {
                lock (lockObject)
                {
                    if (isConnected) { return; }
                    ScanDevice();
                    // 假设使用第一个可用设备
                    if (m_ChannelList.Count == 0) { throw new Exception("未找到PCAN设备"); }
                    var channelName = m_ChannelList[0];
                    // Takes the three characters after the opening parenthesis: "(51h)" gives
                    // "51h", which becomes "51" and parses as hex 0x51; "(511h)" gives "511",
                    // parsed as 0x511.
                    channelName = channelName.Substring(channelName.IndexOf('(') + 1, 3);
                    channelName = channelName.Replace('h', ' ').Trim();
                    m_PcanHandle = Convert.ToUInt16(channelName, 16);
                    // Only the first rate is used, and a rate missing from the table falls back to
                    // 250K.
                    m_Baudrate = baudrateApi.GetBaudrateParamByInt(config.CanFirstBaudrate);

                    TPCANStatus result = PCANBasic.Initialize(m_PcanHandle, m_Baudrate);
                    if (result != TPCANStatus.PCAN_ERROR_OK) { throw new Exception($"初始化失败: {result}"); }
                    deviceConfig = config;
                    isConnected = true;
                    if (config.IsReadCanData) { StartReadCanData(); }
                }
            });
        }

        /// <summary>
        /// 关闭CAN连接
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task CloseConnectAsync()
        {
            await Task.Run(() =>
            {
                lock (lockObject)
                {
                    if (!isConnected) { return; }

                    // The flag only asks the read loop to stop; the loop is not awaited, and it
                    // also sees isConnected go false on its next check.
                    StopReadCanData();
                    PCANBasic.Uninitialize(m_PcanHandle);
                    isConnected = false;
                    isReading = false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 启动CAN数据读取任务
        /// </summary>
        public void StartReadCanData()
        {
            if (!IsCanConnect) { throw new InvalidOperationException("PCAN通讯连接未打开"); }
            if (isReading) { throw new InvalidOperationException("CAN数据读取任务已在运行中"); }
            isReading = true;
            shouldStopReading = false;
            // Unlike the other drivers, the loop runs on a pool thread with no delay, so it polls
            // continuously, and exceptions end up in the task that nobody observes. A loop left
            // from before a close ends once a newer loop has started.
            var loopId = ++readLoopId;
            Task.Run(() =>
            {
                List<CanMessage>? msgList = null;
                try
                {
                    while (IsCanConnect && !shouldStopReading && loopId == readLoopId)
                    {
                        msgList = GetMessageList();
                        // At most one frame is read per pass; a failed Read, including an empty
                        // receive queue, just moves on to the next pass.
                        if (PCANBasic.Read(m_PcanHandle, out var msg) == TPCANStatus.PCAN_ERROR_OK)
                        {
                            msgList.Add(CanMessage.Create(msg.ID, msg.DATA, msg.LEN, msg.MSGTYPE == TPCANMessageType.PCAN_MESSAGE_EXTENDED));
                            // The handler gets a one-message list that goes back to the pool right
                            // after it returns, so a later pass can clear and refill the same list
                            // object.
                            ReadCanDataFirstEvent?.Invoke(msgList);
                        }
                        // Setting msgList to null marks it as already back in the pool, so the
                        // finally does not return it a second time.
                        if (msgList != null) { ReturnMessageList(msgList); msgList = null; }
                    }
                }
                finally
                {
                    // A stale loop leaves isReading alone so it does not clear the flag of the
                    // newer loop.
                    if (loopId == readLoopId) { isReading = false; }
                    if (msgList != null) { ReturnMessageList(msgList); }
                }
            });
        }
        /// <summary>
        /// 停止读取数据
        /// </summary>
        public void StopReadCanData() { shouldStopReading = true; }
        /// <summary>
        /// 异步发送CAN报文
        /// </summary>
        /// <param name="msg">要发送的CAN报文</param>
        /// <returns>异步任务</returns>
        public async Task SendCanMsgFirstAsync(CanMessage msg)
        {
            // Both channel methods write through the same handle; only the event raised afterwards
            // differs, and it fires only when the write succeeded, since a failure throws first.
            await SendCanMsgAsync(msg);
            SendCanDataFirstEvent?.Invoke(msg);
        }
        public async Task SendCanMsgSecondAsync(CanMessage msg)
        {
            await SendCanMsgAsync(msg);
            SendCanDataSecondEvent?.Invoke(msg);
        }
        private async Task SendCanMsgAsync(CanMessage msg)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(PCanService)); }
            await Task.Run(() =>
            {
                if (!IsCanConnect) { throw new InvalidOperationException("CAN通信驱动未打开"); }
                // The length comes from the data array, capped at eight, not from DataLen: a
                // 3-byte array gives LEN 3 with the last five bytes zero, a 12-byte one gives LEN
                // 8 with its first eight bytes.
                var pcanMsg = new TPCANMsg
                {
                    ID = msg.ID,
                    DATA = new byte[8],
                    LEN = (byte)Math.Min(8, msg.Data.Length),
                    MSGTYPE = msg.IsExtended ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD
                };
                Array.Copy(msg.Data, pcanMsg.DATA, Math.Min(msg.Data.Length, 8));
                TPCANStatus result = PCANBasic.Write(m_PcanHandle, ref pcanMsg);
                if (result != TPCANStatus.PCAN_ERROR_OK) { throw new Exception($"发送数据失败: {result}"); }
            });
        }

        /// <summary>
        /// 释放资源
        /// </summary>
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

        ~PCanService()
        {
            Dispose();
        }
        #endregion
    }
}
