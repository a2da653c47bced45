/*
 * Pairs a baud rate name with its two timing bytes, which OpenCanChannel copies into a channel's
 * init config as Timing0 and Timing1.
 */
namespace CanLink.GuangCheng
{
    /// <summary>
    /// 波特率参数结构
    /// </summary>
    public class GCanBaudrateParam
    {
        public string BaudrateName = null!;
        public byte Timing0 = 0;
        public byte Timing1 = 0;
        public GCanBaudrateParam(string baudrateName, byte timing0, byte timing1)
        {
            BaudrateName = baudrateName;
            Timing0 = timing0;
            Timing1 = timing1;
        }
    }
}
