using System;
using System.Collections.Concurrent;

namespace CanLink
{
    /// <summary>
    /// Plain holder for one CAN frame. DataMessage is derived from Data and has no setter, so only
    /// assigning Data refreshes it.
    /// </summary>
    public class CanMessage
    {
        /// <summary>
        /// CAN 消息 ID
        /// </summary>
        private uint id;

        /// <summary>
        /// CAN 消息数据内容
        /// </summary>
        private byte[] data;


        /// <summary>
        /// CAN 消息数据长度
        /// </summary>
        private byte dataLen;


        /// <summary>
        /// 是否使用扩展帧
        /// </summary>
        private bool isExtended;

        /// <summary>
        /// 数据内容 (16进制字符串)
        /// </summary>
        private string dataMessage;

        /// <summary>
        /// CAN 消息 ID
        /// </summary>
        public uint ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// CAN 消息数据内容
        /// </summary>
        public byte[] Data
        {
            get { return data; }
            set
            {
                data = value;
                // Rebuilds the hex text on every assignment, e.g. bytes {0x12, 0xAB} give "12AB".
                // Changing bytes inside the array afterwards does not update it, and a null array
                // throws here.
                dataMessage = BitConverter.ToString(data, 0, data.Length).Replace("-", "");
            }
        }

        /// <summary>
        /// CAN 消息数据长度
        /// </summary>
        public byte DataLen
        {
            get { return dataLen; }
            set { dataLen = value; }
        }

        /// <summary>
        /// 是否使用扩展帧
        /// </summary>
        public bool IsExtended
        {
            get { return isExtended; }
            set { isExtended = value; }
        }

        /// <summary>
        /// 数据内容 (16进制字符串)
        /// </summary>
        public string DataMessage
        {
            get { return dataMessage; }
        }



        /// <summary>
        /// 创建CAN消息
        /// </summary>
        /// <param name="id">CAN 消息 ID</param>
        /// <param name="data">CAN 消息数据内容</param>
        /// <param name="dataLen">CAN 消息数据长度</param>
        /// <returns>CAN消息</returns>
        public static CanMessage Create(uint id, byte[] data, byte dataLen, bool isExtended = false)
        {
            // Copies only the first dataLen bytes, so the message does not share the caller's
            // buffer. If data holds fewer than dataLen bytes, Array.Copy throws.
            byte[]  tempData= new byte[dataLen];
            Array.Copy(data, tempData, dataLen);

            // Data is assigned through its setter, so DataMessage is filled. DataLen is set
            // separately and matches the copied length.
            return new CanMessage
            {
                ID = id,
                Data = tempData,
                DataLen = dataLen,
                IsExtended = isExtended,
            };

        }



    }

    /// <summary>
    /// Can 消息工具类
    /// </summary>
    public class CanMessageTools
    {
        public CanMessageTools() 
        {
        
        }
    }


    /// <summary>
    /// Can 通用配置
    /// </summary>
    public class CanUniversalConfig
    {


        /// <summary>
        /// 是否启动CAN数据读取线程
        /// </summary>
        private bool isReadCanData = true;

        /// <summary>
        /// 是否启动CAN数据读取线程
        /// </summary>
        public bool IsReadCanData
        {
            get { return isReadCanData; }
            set { isReadCanData = value; }
        }



        /// <summary>
        /// Can数据读取时间间隔 (ms)
        /// </summary>
        private int readCanDataInterval = 100;

        /// <summary>
        /// Can数据读取时间间隔 (ms)
        /// </summary>
        public int ReadCanDataInterval
        {
            get { return readCanDataInterval; }
            set
            {
                
                // Values below 300 are raised to 300, e.g. 100 becomes 300 and 500 stays 500.
                if (value < 300)
                {
                    readCanDataInterval = 300;
                }
                else
                {
                    readCanDataInterval = value;
                }
            
            }
        }


        /// <summary>
        /// 是否先打开第一组can回路
        /// </summary>
        private bool isOpenCanFirst = true;

        /// <summary>
        /// 是否先打开第一组can回路
        /// </summary>
        public bool IsOpenCanFirst
        {
            get { return isOpenCanFirst; }
            set { isOpenCanFirst = value; }
        }



        /// <summary>
        /// 第一组 Can回路卡波特率
        /// </summary>
        private int canFirstBaudrate = 250000;

        /// <summary>
        /// 第一组 Can回路卡波特率
        /// </summary>
        public int CanFirstBaudrate
        {
            // The rate is stored as given, with no check against a supported list. 250000 matches
            // the fallback used by the TCAN baud rate lookup.
            get { return canFirstBaudrate; }
            set { canFirstBaudrate = value; }
        }


        /// <summary>
        /// 是否启动第一组Can数据读取线程
        /// </summary>
        private bool isReadCanDataFirst = true;

        /// <summary>
        /// 是否启动第一组Can数据读取线程
        /// </summary>
        public bool IsReadCanDataFirst
        {
            get { return isReadCanDataFirst; }
            set { isReadCanDataFirst = value; }
        }


        /// <summary>
        /// 是否打开第二组can回路
        /// </summary>
        private bool isOpenCanSecond = true;

        /// <summary>
        /// 是否打开第二组can回路
        /// </summary>
        public bool IsOpenCanSecond
        {
            get { return isOpenCanSecond; }
            set { isOpenCanSecond = value; }
        }


        /// <summary>
        /// 第二组 Can回路卡波特率
        /// </summary>
        private int canSecondBaudrate = 250000;

        /// <summary>
        /// 第二组 Can回路卡波特率
        /// </summary>
        public int CanSecondBaudrate
        {
            get { return canSecondBaudrate; }
            set { canSecondBaudrate = value; }
        }


        /// <summary>
        /// 是否启动第二组Can数据读取线程
        /// </summary>
        private bool isReadCanDataSecond = true;

        /// <summary>
        /// 是否启动第二组Can数据读取线程
        /// </summary>
        public bool IsReadCanDataSecond
        {
            get { return isReadCanDataSecond; }
            set { isReadCanDataSecond = value; }
        }

    }



}
