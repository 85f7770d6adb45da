/*
 * Parses bytes received from LED cards, mirroring the frame format DataBuffer writes.
 * ParseListBuffer first regroups raw receive chunks into whole frames: it reads each length field
 * and joins or splits chunks to match it. ParseMainBuffer then checks one frame and returns its
 * command byte and payload. ParseCardPara and ParseContent decode the payloads of the
 * card-parameter reply and the play-list reply. Text fields are decoded as GB2312.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QyLedHelper
{
    class DataDebuffer
    {
        static Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");
        /// <summary>
        /// 合包
        /// </summary>
        /// <param name="_bufs"></param>
        /// <param name="bufs"></param>
        /// <returns></returns>
        public static bool ParseListBuffer(List<byte[]> _bufs, ref List<byte[]> bufs)
        {
            // Walks the chunks in order and drops any chunk that is null, shorter than 8 bytes,
            // lacks the start marker or declares a size under 19. Otherwise it appends the
            // following chunks until the declared size is reached. If the list runs out first, it
            // returns false, and bufs holds only the frames completed so far. The input list is
            // modified, because leftover bytes are written back into it.
            bufs = new List<byte[]>();
            var count = _bufs.Count;
            var i = 0;
            while (i < count)
            {
                byte[] buf = _bufs[i];
                var j = 0;
                if (buf == null) { i++; continue; }
                if (buf.Length < 8) { i++; continue; }
                if (buf[j++] != 0xFE || buf[j++] != 0x5C || buf[j++] != 0x4B || buf[j++] != 0x89) { i++; continue; }

                // The size is read little-endian, as MainBuffer writes it. A top byte of 0x80 or
                // more overflows int to a negative value, and the size < 19 check then drops the
                // chunk.
                var size = buf[j++] + buf[j++] * 256 + buf[j++] * 256 * 256 + buf[j++] * 256 * 256 * 256;
                if (size < 19) { i++; continue; }
                // Example: chunks of 10 and 30 bytes where the first declares 36. They are joined
                // into 40 bytes and one 36-byte frame is taken. The 4-byte tail is put back at
                // index 1 and examined again, where it is dropped for being under 8 bytes.
                while (buf.Length < size && i < count)
                {
                    i++;
                    if (i >= count) return false;
                    var bufLeft = buf;
                    var bufNext = _bufs[i];
                    buf = new byte[bufLeft.Length + bufNext.Length];
                    bufLeft.CopyTo(buf, 0);
                    bufNext.CopyTo(buf, bufLeft.Length);
                }
                // A frame whose last two bytes are not 0xFF is discarded, together with every
                // chunk joined onto it.
                if (buf[size - 1] != 0xFF || buf[size - 2] != 0xFF) { i++; continue; }
                var bufRet = new byte[size];
                Array.Copy(buf, 0, bufRet, 0, size);
                bufs.Add(bufRet);
                if (buf.Length > size)
                {
                    //余下的字节是下一个包
                    _bufs[i] = buf[size..];
                    // Continues without i++, so the remainder is parsed as the start of the next
                    // frame.
                    continue;
                }
                i++;
            }
            return true;
        }
        /// <summary>
        /// 解析主包
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static byte[] ParseMainBuffer(byte[] buf, ref byte cmd)
        {
            // Returns null for any malformed frame. cmd is set only after the marker, size and
            // trailer checks pass, so a caller that starts cmd at 0 sees 0 for frames rejected by
            // those checks.
            int j = 0;
            if (buf == null) return null;
            if (buf.Length < 8) return null;
            if (buf[j++] != 0xFE || buf[j++] != 0x5C || buf[j++] != 0x4B || buf[j++] != 0x89) return null;
            
            var size = buf[j++] + buf[j++] * 256 + buf[j++] * 256 * 256 + buf[j++] * 256 * 256 * 256;
            if (size < 19) return null;
            if (buf.Length < size) return null;

            if (buf[size - 1] != 0xFF || buf[size - 2] != 0xFF) return null;

            cmd = buf[j++];
            // Skips the four bytes at offsets 9-12.
            j++;
            j++;
            j++;
            j++;
            var sizeRet = buf[j++] + buf[j++] * 256 + buf[j++] * 256 * 256 + buf[j++] * 256 * 256 * 256;
            // With j now at 17, the payload must fit before the two-byte trailer, so sizeRet can
            // be at most size - 19.
            if (sizeRet < 0 || sizeRet > size - 2 - j) return null;
            var bufRet = new byte[sizeRet];
            Array.Copy(buf, j, bufRet, 0, sizeRet);

            return bufRet;
        }
        /// <summary>
        /// 解析Led卡参数
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static LedCard ParseCardPara(byte[] buf)
        {
            // Expected layout: 8 raw id bytes, then ASCII fields each preceded by a one-byte
            // separator: width (4 digits), height (4), color (1), one skipped byte, version (2),
            // 24 bytes in all. The id becomes 16 uppercase hex characters. Non-digit text makes
            // int.Parse throw, and a payload under 24 bytes throws on reading.
            var ret = new LedCard();
            var j = 0;
            ret.id = buf[j++].ToString("X2") + 
                    buf[j++].ToString("X2") + 
                    buf[j++].ToString("X2") + 
                    buf[j++].ToString("X2") +
                    buf[j++].ToString("X2") +
                    buf[j++].ToString("X2") +
                    buf[j++].ToString("X2") +
                    buf[j++].ToString("X2");
            j++;// ,
            ret.width = int.Parse(encoding.GetString(buf, j, 4));
            j += 4;
            j++;// ,
            ret.height = int.Parse(encoding.GetString(buf, j, 4));
            j += 4;
            j++;// ,
            ret.ledColor = (LedColor)int.Parse(encoding.GetString(buf, j, 1));
            j++;// ,
            j++;// 1
            ret.version = int.Parse(encoding.GetString(buf, j, 2));
            return ret;
        }
        /// <summary>
        /// 解析播放列表参数
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static List<PlayMaterial> ParseContent(byte[] buf) 
        {
            // Reads records laid out as PlayMaterialBuffer writes them: it skips to the next
            // comma, then parses the dates, the length and the content. Only the content and the
            // two dates are kept. The loop ends when no comma with at least one byte after it
            // remains.
            List<PlayMaterial> materials = new List<PlayMaterial>();
            var i = 0;
            while (i < buf.Length)
            {
                while (i < buf.Length && buf[i] != ',')
                {
                    i++;
                }
                if (i + 1 >= buf.Length)
                {
                    break;
                }
                // Moves past the comma and the showType, showSpeed and holdTime bytes.
                i += 4;
                // Two-digit years get "20" prepended before DateTime.Parse reads the yyyy-MM-dd
                // text.
                var BeginYear = "20" + encoding.GetString(buf, i, 2);
                i += 2;
                var BeginMonth = encoding.GetString(buf, i, 2);
                i += 2;
                var BeginDay = encoding.GetString(buf, i, 2);
                i += 2;

                var begin = DateTime.Parse(BeginYear + "-" + BeginMonth + "-" + BeginDay);

                var EndYear = "20" + encoding.GetString(buf, i, 2);
                i += 2;
                var EndMonth = encoding.GetString(buf, i, 2);
                i += 2;
                var EndDay = encoding.GetString(buf, i, 2);
                i += 2;

                var over = DateTime.Parse(EndYear + "-" + EndMonth + "-" + EndDay);

                i += 7;//\x03\x00\x00\x00all

                var size = buf[i++] + buf[i++] * 256 + buf[i++] * 256 * 256 + buf[i++] * 256 * 256 * 256;
                //all=38 Size=15+23=38

                i += 15;//结构数据细节超过7个后面的数据就看不出什么了
                // The 15 skipped bytes match the prefix ToShowContentString writes,
                // ";#^a#^b#^c#^d#~", when each of the four numbers is one digit. The content text
                // is whatever remains of the length field.
                var sizeContent = size - 15;
                var content = encoding.GetString(buf, i, sizeContent);
                PlayMaterial material = new PlayMaterial()
                {
                    content = content,
                    beginDate = begin,
                    overDate = over
                };
                materials.Add(material);
                // If the reply ends with the "-1," suffix PlayMaterialBuffer writes, its comma is
                // the last byte, and the i + 1 check ends the loop.
                i += sizeContent;
            }

            return materials;
        }
    }
}
