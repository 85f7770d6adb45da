/*
 * Holds what QyLed knows about one card: its connection address, parameters filled from the card's
 * parameter reply, lastTime for timeout removal, successTime for send acknowledgements, and the
 * last play list read.
 */
using System;
using System.Collections.Generic;

namespace QyLedHelper
{
    public class LedCard
    {
        public string id { get; set; }//编号
        public int width { get; set; }//宽度
        public int height { get; set; }//高度
        public int version { get; set; }//固件版本
        public LedColor ledColor { get; set; }//基色
        public string ip { get; set; }//连接Ip
        public string endpoint { get; set; }//连接端口
        public DateTime? lastTime { get; set; }
        public DateTime? successTime { get; set; }
        public List<PlayMaterial> materials { get; set; }//播放内容
    }
}
