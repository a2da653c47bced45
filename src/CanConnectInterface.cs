namespace CanLink
{
    /// <summary>
    /// CAN通讯连接接口
    /// </summary>
    public interface CanConnectInterface
    {
        /// <summary>
        /// 波特率API
        /// </summary>
        IBaudrateApiInterface Baudrate { get; }

        /// <summary>
        /// CAN通讯是否已连接
        /// </summary>
        bool IsCanConnect { get; }

        /// <summary>
        /// 第一组CAN数据读取事件
        /// </summary>
        Action<List<CanMessage>>? ReadCanDataFirstEvent { get; set; }

        /// <summary>
        /// 第二组CAN数据读取事件
        /// </summary>
        Action<List<CanMessage>>? ReadCanDataSecondEvent { get; set; }

        /// <summary>
        /// 第一组CAN数据发送事件
        /// </summary>
        Action<CanMessage>? SendCanDataFirstEvent { get; set; }

        /// <summary>
        /// 第二组CAN数据发送事件
        /// </summary>
        Action<CanMessage>? SendCanDataSecondEvent { get; set; }

        /// <summary>
        /// 更新设备配置
        /// </summary>
        void UpdateConfig(CanUniversalConfig config);

        /// <summary>
        /// 打开CAN连接
        /// </summary>
        Task OpenConnectAsync(CanUniversalConfig config);

        /// <summary>
        /// 关闭CAN连接
        /// </summary>
        Task CloseConnectAsync();

        /// <summary>
        /// 开始读取CAN数据
        /// </summary>
        void StartReadCanData();

        /// <summary>
        /// 停止读取数据
        /// </summary>
        void StopReadCanData();

        /// <summary>
        /// 异步发送CAN报文到第一通道
        /// </summary>
        Task SendCanMsgFirstAsync(CanMessage msg);

        /// <summary>
        /// 异步发送CAN报文到第二通道
        /// </summary>
        Task SendCanMsgSecondAsync(CanMessage msg);
    }
}
