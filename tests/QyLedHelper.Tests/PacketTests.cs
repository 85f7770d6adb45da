/*
 * Unit tests for the frame builders in DataBuffer and the parsers in DataDebuffer, run without any
 * socket. ParseListBuffer must reassemble frames across arbitrary chunk boundaries.
 * ParseMainBuffer must return the command byte and body, and reject a damaged tail. A play list
 * built into frames must parse back to the same materials, and ParseCardPara must decode a
 * parameter body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QyLedHelper;
using Xunit;

namespace QyLedHelper.Tests
{
    /// <summary>
    /// 组包与解包的规则
    /// </summary>
    public class PacketTests
    {
        /// <summary>
        /// GB2312 comes from CodePagesEncodingProvider because .NET Core does not expose it through
        /// Encoding.GetEncoding by default.
        /// </summary>
        static Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");

        [Fact]
        public void ParseListBuffer_JoinsSplitFrame_SkipsJunk_WaitsForTail()
        {
            var frame = DataBuffer.ReadParaBuffer();
            var head = frame.Take(10).ToArray();
            var tail = frame.Skip(10).ToArray();

            var bufs = new List<byte[]>();
            // A leading 9-byte chunk that starts no frame must be skipped, and the frame split
            // after its 10th byte must be joined back into one.
            Assert.True(DataDebuffer.ParseListBuffer(new List<byte[]> { new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, head, tail }, ref bufs));
            Assert.Equal(frame, Assert.Single(bufs));

            // With only the first 10 bytes the parser must return false, meaning it waits for more
            // data.
            Assert.False(DataDebuffer.ParseListBuffer(new List<byte[]> { head }, ref bufs));

            //一块里有两个包，或一个包加下一个包的开头
            var two = frame.Concat(DataBuffer.ReadPlayListBuffer()).ToArray();
            Assert.True(DataDebuffer.ParseListBuffer(new List<byte[]> { two }, ref bufs));
            Assert.Equal(2, bufs.Count);
            // The cut falls 9 bytes into the second frame, so the second frame's header is split
            // across chunks; the joined result must still equal both frames byte for byte.
            Assert.True(DataDebuffer.ParseListBuffer(new List<byte[]> { two.Take(frame.Length + 9).ToArray(), two.Skip(frame.Length + 9).ToArray() }, ref bufs));
            Assert.Equal(two, bufs.SelectMany(o => o));
        }

        [Fact]
        public void ParseMainBuffer_GivesCmdAndBody_NullForBrokenTail()
        {
            byte cmd = 0;
            var body = DataDebuffer.ParseMainBuffer(DataBuffer.AllowConnectionBuffer(50), ref cmd);
            Assert.Equal(0x62, cmd);
            // The login reply body is 1#, 16 digits, # and the heartbeat; a heartbeat of 50 must
            // appear zero-padded to three digits as 050.
            Assert.Matches("^1#[0-9]{16}#050#$", Encoding.ASCII.GetString(body));

            var broken = DataBuffer.ReadPlayListBuffer();
            // Zeroing the last byte spoils the closing marker, and the parse must then return
            // null.
            broken[broken.Length - 1] = 0;
            Assert.Null(DataDebuffer.ParseMainBuffer(broken, ref cmd));
        }

        [Fact]
        public void PlayListBuffers_ReadBackThroughParseContent()
        {
            var playList = new PlayList();
            foreach (var content in new[] { "欢迎光临", "ABC" })
            {
                var list = new MaterialList { beginTime = new DateTime(2026, 1, 1, 8, 0, 0), overTime = new DateTime(2026, 1, 1, 12, 0, 0) };
                list.playMaterials.Add(new PlayMaterial { content = content, beginDate = new DateTime(2026, 3, 4), overDate = new DateTime(2027, 5, 6) });
                playList.MaterialLists.Add(list);
            }

            var frames = DataBuffer.PlayListBuffers(playList);
            var records = new List<byte>();
            byte cmd = 0;
            // One header frame plus one frame per material, so 2 materials give 3 frames.
            Assert.Equal(3, frames.Count);
            DataDebuffer.ParseMainBuffer(frames[0], ref cmd);
            Assert.Equal(0x22, cmd);
            foreach (var frame in frames.Skip(1))
            {
                // The material bodies are concatenated into one byte run, which ParseContent must
                // split back into separate materials.
                records.AddRange(DataDebuffer.ParseMainBuffer(frame, ref cmd));
                Assert.Equal(0x31, cmd);
            }

            var materials = DataDebuffer.ParseContent(records.ToArray());
            Assert.Equal(new[] { "欢迎光临", "ABC" }, materials.Select(o => o.content));
            Assert.All(materials, o => Assert.Equal(new DateTime(2026, 3, 4), o.beginDate));
            Assert.All(materials, o => Assert.Equal(new DateTime(2027, 5, 6), o.overDate));
        }

        [Fact]
        public void ParseCardPara_ReadsIdSizeColourVersion()
        {
            // Eight raw id bytes are followed by comma-separated text. The id must come back as
            // uppercase hex, 0128 as width 128 and colour 2 as DoubleColor.
            var body = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0 }.Concat(encoding.GetBytes(",0128,0064,2,12")).ToArray();
            var card = DataDebuffer.ParseCardPara(body);
            Assert.Equal("123456789ABCDEF0", card.id);
            Assert.Equal(128, card.width);
            Assert.Equal(64, card.height);
            Assert.Equal(LedColor.DoubleColor, card.ledColor);
            Assert.Equal(12, card.version);
        }
    }
}
