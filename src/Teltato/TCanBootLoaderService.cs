namespace CanLink.Teltato
{
    /// <summary>
    /// TCAN卡启动加载services
    /// </summary>
    public class TCanBootLoaderService
    {

    }
}
