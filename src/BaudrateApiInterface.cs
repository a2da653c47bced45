namespace CanLink
{
    /// <summary>
    /// 波特率列表接口
    /// </summary>
    public interface IBaudrateApiInterface
    {
        /// <summary>
        /// 获取波特率名称列表
        /// </summary>
        List<string> GetBaudrateStringList();

        /// <summary>
        /// 获取波特率列表 (bit/s)
        /// </summary>
        List<int> GetBaudrateIntList();
    }

    /// <summary>
    /// 波特率参数接口
    /// </summary>
    /// <typeparam name="T">驱动使用的波特率参数</typeparam>
    public interface BaudrateApiInterface<T>
    {
        /// <summary>
        /// 获取波特率参数 (String)
        /// </summary>
        T GetBaudrateParamByString(string baudrateName);

        /// <summary>
        /// 获取波特率参数 (Int)
        /// </summary>
        T GetBaudrateParamByInt(int baudrate);
    }
}
