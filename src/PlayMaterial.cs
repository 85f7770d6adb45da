/*
 * One item to display, carrying the settings both serializers send to the card.
 */
using System;

namespace QyLedHelper
{
    /// <summary>
    /// 播放素材
    /// </summary>
    public class PlayMaterial
    {
        public string id { get; set; }//编号
        public DateTime beginDate { get; set; }//开始时间
        public DateTime overDate { get; set; }//结束时间
        public ShowType showType { get; set; } //显示方式
        public int showSpeed { get; set; }//显示速度
        public int holdTime { get; set; }//定格时间
        public ShowFont showFont { get; set; }//字体
        public showSize showSize { get; set; }//字号
        public ShowColor showColor { get; set; }//字体颜色
        public int showTimes { get; set; }//显示次数
        public ContentType contentType { get; set; } //类型
        public string content { get; set; }//播放内容
        public PlayMaterial()
        {
            // Ids come from the millisecond timestamp, so materials created in the same
            // millisecond share an id.
            id = CommonHelper.GetTimeStamp();
        }

        public string ToHeaderString()
        {
            // Header form is id, '#', showTimes, '#', a fixed digit field and ';'.
            return String.Format("{0}#{1}#071210141512;", id, showTimes);
        }
        public string ToShowContentString()
        {
            // Example: four values of 1 and text "abc" give ";#^1#^1#^1#^1#~abc".
            // DataDebuffer.ParseContent skips exactly the 15-byte prefix this produces when all
            // four values are single digits.
            return string.Format(";#^{0}#^{1}#^{2}#^{3}#~{4}",
                (int)contentType,
                (int)showColor,
                (int)showFont,
                (int)showSize,
                content);
        }
    }
}
