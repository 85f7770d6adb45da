/*
 * Builds the byte frames the server sends to LED cards. MainBuffer wraps any payload in a fixed
 * frame: a four-byte start marker, a little-endian total length, the command byte, four zero
 * bytes, a little-endian payload length, the payload, and two 0xFF bytes, so a frame is always
 * payload length plus 19 bytes. Each public builder prepares a command-specific payload and passes
 * it through MainBuffer. PlayListBuffers turns one PlayList into a header frame followed by one
 * frame per material. Text is encoded as GB2312 taken from the code-pages provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QyLedHelper
{
    class DataBuffer
    {
        /// <summary>
        /// ASCII digits and punctuation encode to one byte each in GB2312, and the fixed byte
        /// counts below depend on that.
        /// </summary>
        static Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");
        /// <summary>
        /// 组包
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="buf_sub"></param>
        /// <returns></returns>
        static byte[] MainBuffer(byte cmd, byte[] buf_sub)
        {
            // Layout by offset: 0-3 marker, 4-7 total size, 8 command, 9-12 zeros, 13-16 payload
            // size, then the payload, then two 0xFF bytes. The 17 header bytes plus 2 trailer
            // bytes give the +19. Example: the 17-byte ReadParaBuffer payload gives a 36-byte
            // frame with 36 in byte 4.
            int j = 0;
            int size_sub = buf_sub.Length;
            var size = size_sub + 19;
            var output = new byte[size];

            output[j++] = 0xFE;
            output[j++] = 0x5C;
            output[j++] = 0x4B;
            output[j++] = 0x89;
            // Sizes are written low byte first, and DataDebuffer reads them back the same way.
            output[j++] = (byte)size;
            output[j++] = (byte)(size >> 8);
            output[j++] = (byte)(size >> 16);
            output[j++] = (byte)(size >> 24);

            output[j++] = cmd;
            output[j++] = 0;
            output[j++] = 0;
            output[j++] = 0;
            output[j++] = 0;

            output[j++] = (byte)size_sub;
            output[j++] = (byte)(size_sub >> 8);
            output[j++] = (byte)(size_sub >> 16);
            output[j++] = (byte)(size_sub >> 24);
            for (int i = 0; i < size_sub; i++)
            {
                output[j++] = buf_sub[i];
            }
            output[j++] = 0xFF;
            output[j++] = 0xFF;
            return output;
        }

        #region 组包
        /// <summary>
        /// 允许连接数据包(cmd=>0x62 98 b)
        /// </summary>
        /// <param name="heartBeat">发送心跳包时间单位：0.1秒，取值范围10-600</param>
        /// <returns></returns>
        public static byte[] AllowConnectionBuffer(int heartBeat = 50)
        {
            byte cmd_sub = 0x62;

            int j = 0;
            // Holds 23 bytes: '1' and '#' (2 bytes), then date yyyyMMdd, a two-digit weekday and
            // HHmmss (16), then '#' (1), three heartbeat digits (3) and '#' (1).
            var output = new byte[23];
            output[j++] = 0x31;//1
            output[j++] = 0x23;//#
            var dateStr = DateTime.Now.ToString("yyyyMMdd");
            // DayOfWeek counts from Sunday as 0, so Sunday gives "00" and Saturday gives "06".
            var dayStr = Convert.ToInt32(DateTime.Now.DayOfWeek).ToString("00");
            var timeStr = DateTime.Now.ToString("HHmmss");
            var buf = encoding.GetBytes(dateStr + dayStr + timeStr);
            for (int i = 0; i < buf.Length; i++)
            {
                output[j++] = buf[i];
            }
            output[j++] = 0x23;//#
            // Formatted to three digits, so the default 50 becomes "050". Only the first three
            // bytes are copied, so a value above 999 loses its last digit.
            var bufHeartBeat = encoding.GetBytes(heartBeat.ToString("000"));
            for (int i = 0; i < 3; i++)
            {
                output[j++] = bufHeartBeat[i];
            }
            output[j++] = 0x23;//#
            return MainBuffer(cmd_sub, output);
        }
        /// <summary>
        /// 读取参数数据包(cmd=>0x71 113 q)
        /// </summary>
        /// <returns></returns>
        public static byte[] ReadParaBuffer()
        {
            byte cmd_sub = 0x71;

            // The payload is ASCII '0' followed by 16 zero bytes.
            var output = new byte[17];
            output[0] = 0x30;//0
            return MainBuffer(cmd_sub, output);
        }
        /// <summary>
        /// 解析播放列表
        /// </summary>
        /// <param name="playList"></param>
        /// <returns></returns>
        public static List<byte[]> PlayListBuffers(PlayList playList)
        {
            List<byte[]> ret = new List<byte[]>();
            // The header frame must come first; each material list then adds its material frames
            // in order.
            ret.Add(PlayListHeaderBuffer(playList));
            foreach (var materialList in playList.MaterialLists)
            {
                var isLast = false;
                // Last() is compared by reference, so only the final list passes isLast on, and
                // only its final material gets the closing suffix. The same instance placed
                // earlier in the list would also match.
                if (playList.MaterialLists.Last() == materialList)
                {
                    isLast = true;
                }
                ret.AddRange(PlayMaterialListBuffer(materialList.playMaterials, isLast));
            }
            return ret;
        }
        private static byte[] PlayListHeaderBuffer(PlayList playList)
        {
            byte cmd_sub = 0x22;

            // The header string carries the play-list id and every list's time window and material
            // headers; see PlayList.ToHeaderString.
            var buf = encoding.GetBytes(playList.ToHeaderString());
            return MainBuffer(cmd_sub, buf);
        } 
        /// <summary>
        /// Builds one 0x31 frame per material and forwards isLast only for the last material in the
        /// list.
        /// </summary>
        private static List<byte[]> PlayMaterialListBuffer(List<PlayMaterial> playMaterials, bool isLast = false)
        {
            byte cmd_sub = 0x31;
            List<byte[]> ret = new List<byte[]>();
            foreach (var item in playMaterials)
            {
                if (playMaterials.Last() == item)
                {
                    ret.Add(MainBuffer(cmd_sub, PlayMaterialBuffer(item, isLast)));
                }
                else
                {
                    ret.Add(MainBuffer(cmd_sub, PlayMaterialBuffer(item)));
                }
            }
            return ret;
        }
        private static byte[] PlayMaterialBuffer(PlayMaterial playMaterial, bool isLast = false)
        {
            // Payload order: id, ',', showType, showSpeed and holdTime as single bytes, the begin
            // and end dates as yyMMdd (12 bytes), 0x03 0 0 0, "all", a little-endian content
            // length, the content, and "-1," when isLast is set.
            var bufId = encoding.GetBytes(playMaterial.id);
            var bufTimeRange = encoding.GetBytes(playMaterial.beginDate.ToString("yyMMdd") + playMaterial.overDate.ToString("yyMMdd"));
            var bufContent = encoding.GetBytes(playMaterial.ToShowContentString());
            var j = 0;
            var sizeContent = bufContent.Length;
            // The 15 fixed bytes are the comma, three setting bytes, four bytes 0x03 0 0 0, three
            // bytes for "all" and four for the length. Example: a 13-byte id and 40-byte content
            // give 15+40+13+12 = 80 bytes, or 83 when last.
            var size = 15 + sizeContent + bufId.Length + bufTimeRange.Length;
            if (isLast) size += 3;
            var output = new byte[size];
            for (int i = 0; i < bufId.Length; i++)
            {
                output[j++] = bufId[i];
            }
            output[j++] = (byte)',';
            // These values are cast to byte, so only their low eight bits are sent.
            output[j++] = (byte)playMaterial.showType;
            output[j++] = (byte)playMaterial.showSpeed;
            output[j++] = (byte)playMaterial.holdTime;
            for (int i = 0; i < bufTimeRange.Length; i++)
            {
                output[j++] = bufTimeRange[i];
            }
            output[j++] = 0x03;
            output[j++] = 0x00;
            output[j++] = 0x00;
            output[j++] = 0x00;
            output[j++] = (byte)'a';
            output[j++] = (byte)'l';
            output[j++] = (byte)'l';
            output[j++] = (byte)sizeContent;
            output[j++] = (byte)(sizeContent >> 8);
            output[j++] = (byte)(sizeContent >> 16);
            output[j++] = (byte)(sizeContent >> 24);
            for (int i = 0; i < bufContent.Length; i++)
            {
                output[j++] = bufContent[i];
            }
            if (isLast)
            {
                output[j++] = (byte)'-';
                output[j++] = (byte)'1';
                output[j++] = (byte)',';
            }
            return output;
        }

        /// <summary>
        /// 读取节目列表(cmd=>0x73 115 s)
        /// </summary>
        /// <returns></returns>
        public static byte[] ReadPlayListBuffer()
        {
            // The empty payload yields a bare 19-byte frame. The card's reply is handled as
            // command 0x32 in QyLed.ParseBuffer.
            byte cmd_sub = 0x73;

            return MainBuffer(cmd_sub, new byte[0]);
        }
        #endregion
    }
}
