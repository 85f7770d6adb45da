namespace QyLedHelper
{
    /// <summary>
    /// 基色(卡上报的数字)
    /// </summary>
    public enum LedColor
    {
        SingleColor = 1,//单色
        DoubleColor = 2,//双色
        FullColor = 3//全彩
    }
    /// <summary>
    /// 显示方式
    /// </summary>
    public enum ShowType
    {
        RightToLeftMove//从右向左移动
    }
    /// <summary>
    /// 字体
    /// </summary>
    public enum ShowFont
    {
        SongTi//宋体
    }
    /// <summary>
    /// 字号
    /// </summary>
    public enum showSize
    {
        X96
    }
    /// <summary>
    /// 字体颜色
    /// </summary>
    public enum ShowColor
    {
        Red//红色
    }
    /// <summary>
    /// 内容类型
    /// </summary>
    public enum ContentType
    {
        MainBody//正文
    }
}
