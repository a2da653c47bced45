using System.Collections.Concurrent;
using CanLink.GuangCheng;

namespace CanLink.Service
{
    /// <summary>
    /// Driver for GCAN adapters. Every driver call uses device type 1 and device index 0, so only
    /// the first such adapter is reached.
    /// </summary>
    public class GCanService : CanConnectInterface, IDisposable
    {
        // 实现必要的属性和事件
        public IBaudrateApiInterface Baudrate => baudrateApi;
        public Action<List<CanMessage>>? ReadCanDataFirstEvent { get; set; }
        public Action<List<CanMessage>>? ReadCanDataSecondEvent { get; set; }
        public Action<CanMessage>? SendCanDataFirstEvent { get; set; }
        public Action<CanMessage>? SendCanDataSecondEvent { get; set; }

        private readonly object lockObject = new();
        private bool isConnected = false;
        private bool isDisposed = false;
        private bool isReading = false;
        private bool shouldStopReading = false;
        private int readLoopId = 0;
        private CanUniversalConfig deviceConfig;
        public bool IsCanConnect => isConnected;
        private readonly GCanBaudrateApi baudrateApi = new();

        //缓存池管理
        private readonly ConcurrentQueue<List<CanMessage>> messagePool;
        /// <summary>
        /// At most ten 200-entry lists are kept for reuse; lists handed back while the pool is full
        /// are left to the garbage collector.
        /// </summary>
        private const int MAX_POOL_SIZE = 10;

        public GCanService()
        {
            messagePool = new ConcurrentQueue<List<CanMessage>>();
            for (int i = 0; i < MAX_POOL_SIZE; i++)
            {
                messagePool.Enqueue(new List<CanMessage>(200));
            }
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
        /// 获取消息列表
        /// </summary>
        /// <returns></returns>
        private List<CanMessage> GetMessageList()
        {
            // The pool may be empty when more lists are out than were returned; a new list is
            // created then instead of waiting.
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
            // Count and Enqueue are two separate steps, so concurrent returns can push the pool
            // slightly past MAX_POOL_SIZE.
            if (messagePool.Count < MAX_POOL_SIZE) { messagePool.Enqueue(list); }
        }

        /// <summary>
        /// 开始读取CAN数据
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void StartReadCanData()
        {
            if (!IsCanConnect) { throw new InvalidOperationException("GCan通讯连接未打开"); }
            if (isReading) { throw new InvalidOperationException("CAN数据读取任务已在运行中"); }

            // The flag is set before the first await, so a second call made straight after still
            // sees a running loop and throws.
            isReading = true;
            shouldStopReading = false;
            // The checks above throw to the caller; an exception in the loop ends it and stays in
            // its task. A loop left from before a close ends once a newer loop has started.
            _ = ReadCanDataLoop(++readLoopId);
        }

        /// <summary>
        /// CAN数据读取循环
        /// </summary>
        private async Task ReadCanDataLoop(int loopId)
        {
            List<CanMessage>? msgListFirst = null;
            List<CanMessage>? msgListSecond = null;
            try
            {
                while (isConnected && !shouldStopReading && loopId == readLoopId)
                {
                    //CAN1数据读取
                    if (deviceConfig.IsReadCanDataFirst)
                    {
                        msgListFirst = await ReadChannelDataAsync(0);
                        // Handlers get the list object itself; it is never cleared here or put back
                        // in the pool, so a handler can keep it. Only an empty last list of each
                        // channel goes back to the pool when the loop ends.
                        if (msgListFirst?.Count > 0) { ReadCanDataFirstEvent?.Invoke(msgListFirst); }
                    }
                    //CAN2数据读取
                    if (deviceConfig.IsReadCanDataSecond)
                    {
                        msgListSecond = await ReadChannelDataAsync(1);
                        if (msgListSecond?.Count > 0) { ReadCanDataSecondEvent?.Invoke(msgListSecond); }
                    }
                    // The pause comes after both channels have been read, so one pass takes this
                    // interval plus the time of both reads.
                    await Task.Delay(deviceConfig.ReadCanDataInterval);
                }
            }
            finally
            {
                if (loopId == readLoopId) { isReading = false; }
                if (msgListFirst?.Count == 0) { ReturnMessageList(msgListFirst); }
                if (msgListSecond?.Count == 0) { ReturnMessageList(msgListSecond); }
            }
        }
        /// <summary>
        /// 停止读取数据
        /// </summary>
        public void StopReadCanData()
        {
            // Only asks the loop to stop; it ends after its current delay, so a new
            // StartReadCanData made before then still throws.
            shouldStopReading = true; // 不等待任务完成，防止UI卡顿
        }
        /// <summary>
        /// 读取指定通道数据
        /// </summary>
        /// <param name="channelIndex">通道索引：0=CAN1, 1=CAN2</param>
        /// <returns>CAN消息列表</returns>
        private async Task<List<CanMessage>?> ReadChannelDataAsync(uint channelIndex)
        {
            // The list is taken before the background work starts so that the catch block below
            // can hand it back.
            var msgList = GetMessageList();
            try
            {
                return await Task.Run(() =>
                {
                    // At most 200 frames are read per call, matching the pooled list capacity; the
                    // rest stay in the driver buffer for the next pass.
                    for (int i = 0; i < 200; i++)
                    {
                        // 带超时的接收操作
                        if (GCanConnectApi.Receive(1, 0, channelIndex, out var msg, 1, 1) != GCanConnectStatus.STATUS_OK ||
                            !isConnected)
                        {
                            // Reading stops at the first failed status, which an empty result
                            // also gives, or when the connection has been closed meanwhile.
                            break;
                        }
                        msgList.Add(CanMessage.Create(
                            msg.ID,
                            msg.Data,
                            msg.DataLen,
                            msg.ExternFlag == 1));
                    }
                    return msgList;
                });
            }
            catch
            {
                // 出现异常时归还列表
                ReturnMessageList(msgList);
                // The list is returned to the pool first, then the exception is passed on to the
                // read loop.
                throw;
            }
        }

        /// <summary>
        /// 打开CAN连接
        /// </summary>
        /// <param name="config">配置参数</param>
        /// <returns></returns>
        public async Task OpenConnectAsync(CanUniversalConfig config)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(GCanService)); }
            // The driver calls block, so they run on a worker thread; the lock stops two opens
            // from racing each other.
            await Task.Run(() =>
            {
                lock (lockObject)
                {
                    if (isConnected) { return; }
                    // The device is opened before any channel; a failure in a later channel init
                    // closes it again before it throws, and isConnected stays false.
                    if (GCanConnectApi.OpenDevice(1, 0, 0) != GCanConnectStatus.STATUS_OK) { throw new Exception("GCAN通讯设备打开连接异常"); }
                    if (config.IsOpenCanFirst)
                    {
                        var first = baudrateApi.GetBaudrateParamByInt(config.CanFirstBaudrate);
                        // An unknown baud rate falls back to the GCAN table's default rather than
                        // failing.
                        OpenCanChannel(first, 0);
                    }
                    if (config.IsOpenCanSecond)
                    {
                        var second = baudrateApi.GetBaudrateParamByInt(config.CanSecondBaudrate);
                        OpenCanChannel(second, 1);
                    }
                    deviceConfig = config;
                    // Must be set before StartReadCanData, which throws while the service is not
                    // connected.
                    isConnected = true;
                    // The read loop starts on the worker thread while the lock is still held; its
                    // first part runs inside the lock.
                    if (deviceConfig.IsReadCanData) { StartReadCanData(); }
                }
            });
        }
        /// <summary>
        /// 打开指定的CAN通道
        /// </summary>
        /// <param name="baudrateParam">波特率参数</param>
        /// <param name="canIndex">CAN通道索引</param>
        /// <exception cref="Exception"></exception>
        private void OpenCanChannel(GCanBaudrateParam baudrateParam, uint canIndex)
        {
            // The filter fields are fixed and are not taken from the config; only the two timing
            // bytes change with the baud rate.
            var initConfig = new GCanInitConfig
            {
                AccCode = 0,
                AccMask = 0xFFFFFF,
                Filter = 0,
                Timing0 = baudrateParam.Timing0,
                Timing1 = baudrateParam.Timing1,
                Mode = 0
            };
            if (GCanConnectApi.InitCAN(1, 0, canIndex, ref initConfig) != GCanConnectStatus.STATUS_OK) { GCanConnectApi.CloseDevice(1, 0); throw new Exception($"GCAN通讯设备通道{canIndex}初始化异常"); }
            // A channel must be initialised before it is started; a failure at either step throws
            // with the channel index.
            if (GCanConnectApi.StartCAN(1, 0, canIndex) != GCanConnectStatus.STATUS_OK) { GCanConnectApi.CloseDevice(1, 0); throw new Exception($"GCAN通讯设备通道{canIndex}开始缓存异常"); }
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
                    // Setting isConnected to false also ends the read loop, which checks it on
                    // every pass and between frames.
                    StopReadCanData();
                    isConnected = false;
                    isReading = false;
                    shouldStopReading = true;
                    // The flags are cleared before CloseDevice, so a close failure still leaves
                    // the service marked as disconnected.
                    if (GCanConnectApi.CloseDevice(1, 0) != GCanConnectStatus.STATUS_OK) { throw new Exception("GCAN通讯设备关闭异常"); }
                }
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// 异步发送CAN报文到第一通道
        /// </summary>
        /// <param name="msg">要发送的CAN报文</param>
        /// <returns>异步任务</returns>
        public async Task SendCanMsgFirstAsync(CanMessage msg)
        {
            await SendCanMsgAsync(msg, 0);
            // The send event fires only after the frame has been sent; a failed send throws and
            // skips it.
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
        /// <param name="channelIndex">通道索引：0=CAN1, 1=CAN2</param>
        /// <returns>异步任务</returns>
        private async Task SendCanMsgAsync(CanMessage msg, uint channelIndex)
        {
            if (isDisposed) { throw new ObjectDisposedException(nameof(GCanService)); }
            await Task.Run(() =>
            {
                if (!IsCanConnect) { throw new InvalidOperationException("CAN通信驱动未打开"); }
                // 使用静态工厂方法创建消息
                var guangChengMsg = GCanMsg.Create(msg.ID, msg.Data, msg.DataLen, msg.IsExtended);
                if (GCanConnectApi.Transmit(1, 0, channelIndex, ref guangChengMsg, 1) != GCanConnectStatus.STATUS_OK)
                {
                    // The message counts channels from 1, so index 0 is reported as channel 1.
                    throw new Exception($"CAN消息发送失败,通道{channelIndex + 1}");
                }
            });
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                // Blocks until the close finishes; the close does not resume on the calling
                // thread's synchronization context, so a UI thread can call this.
                if (isConnected) { CloseConnectAsync().Wait(); }
                isDisposed = true;
            }
            // The finalizer calls Dispose too, so driver calls can also run on the finalizer
            // thread.
            GC.SuppressFinalize(this);
        }
        ~GCanService()
        {
            Dispose();
        }
    }
}
