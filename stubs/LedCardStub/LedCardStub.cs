// Stand-in for one LED control card (a device these machines lack): it connects to QyLed's server and
// speaks only the part of the card's packet format that the library sends and reads. Not a real card.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Led卡替身：登录、心跳，应答读参数、播放列表、读播放列表
    /// </summary>
    public class LedCardStub
    {
        static Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");
        string host, localIp;
        int port, width, height, color, version;
        byte[] id;
        TcpClient client;
        Thread thread_HeartBeat;
        List<byte[]> records = new List<byte[]>();//收到的素材

        /// <summary>
        /// 参数：服务器地址 端口 本地地址(- 为不指定) 编号(16位十六进制) 宽度 高度 基色 固件版本
        /// </summary>
        public static void Main(string[] args)
        {
            var arg = new[] { "127.0.0.1", "9000", "-", "0102030405060708", "128", "32", "1", "10" };
            args.CopyTo(arg, 0);
            new LedCardStub(arg[0], int.Parse(arg[1]), arg[2] == "-" ? null : arg[2], arg[3],
                int.Parse(arg[4]), int.Parse(arg[5]), int.Parse(arg[6]), int.Parse(arg[7])).Run();
        }
        public LedCardStub(string host, int port, string localIp, string id, int width, int height, int color = 1, int version = 10)
        {
            this.host = host;
            this.port = port;
            this.localIp = localIp;
            this.id = Convert.FromHexString(id);
            this.width = width;
            this.height = height;
            this.color = color;
            this.version = version;
        }
        /// <summary>
        /// 连接服务器并登录，直到服务器断开
        /// </summary>
        public void Run()
        {
            while (client == null)
            {
                var _client = localIp == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(localIp), 0));
                try
                {
                    _client.Connect(host, port);
                    client = _client;
                }
                catch (SocketException)
                {
                    _client.Close();
                    Thread.Sleep(500);//服务器还没打开
                }
            }
            client.NoDelay = true;
            Console.WriteLine("card connected from " + client.Client.LocalEndPoint);
            Send(0x61, new byte[0]);
            var received = new List<byte>();
            var buf = new byte[8192];
            try
            {
                int size;
                while ((size = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                {
                    received.AddRange(buf.Take(size));
                    //按帧长度拆包
                    while (received.Count >= 8 && received.Count >= BitConverter.ToInt32(received.ToArray(), 4))
                    {
                        var frame = received.Take(BitConverter.ToInt32(received.ToArray(), 4)).ToArray();
                        received.RemoveRange(0, frame.Length);
                        Handle(frame[8], frame.Skip(17).Take(BitConverter.ToInt32(frame, 13)).ToArray());
                    }
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            Console.WriteLine("card disconnected");
        }
        private void Handle(byte cmd, byte[] body)
        {
            switch (cmd)
            {
                case 0x62://允许登录：1#yyyyMMddwwHHmmss#心跳(0.1秒)#
                    {
                        var heartBeat = int.Parse(encoding.GetString(body, 19, 3)) * 100;
                        Console.WriteLine("logged in, heartbeat every " + heartBeat + " ms");
                        if (thread_HeartBeat == null)
                        {
                            thread_HeartBeat = new Thread(() =>
                            {
                                while (client.Connected)
                                {
                                    Thread.Sleep(heartBeat);
                                    Send(0x91, new byte[0]);
                                }
                            });
                            thread_HeartBeat.IsBackground = true;
                            thread_HeartBeat.Start();
                        }
                        break;
                    }
                case 0x71://读取参数
                    {
                        var para = string.Format(",{0:0000},{1:0000},{2},{3:00}", width, height, color, version);
                        Send(0x72, id.Concat(encoding.GetBytes(para)).ToArray());
                        break;
                    }
                case 0x22://播放列表头
                    {
                        records.Clear();
                        Send(0x81, encoding.GetBytes("1"));
                        break;
                    }
                case 0x31://一个素材：编号,方式速度定格 yyMMddyyMMdd \x03\x00\x00\x00all 长度 ;#^..#~内容
                    {
                        records.Add(body);
                        Send(0x81, encoding.GetBytes("1"));
                        var i = Array.IndexOf(body, (byte)',') + 4;
                        var dates = encoding.GetString(body, i, 12);
                        var size = BitConverter.ToInt32(body, i + 19);
                        Console.WriteLine("play 20{0}-20{1}: {2}", dates.Substring(0, 6), dates.Substring(6),
                            encoding.GetString(body, i + 23 + 15, size - 15));
                        break;
                    }
                case 0x73://读取播放列表
                    {
                        Send(0x32, records.SelectMany(o => o).ToArray());
                        break;
                    }
            }
        }
        /// <summary>
        /// 组帧一次写出：FE 5C 4B 89 总长 cmd 0000 内容长 内容 FF FF
        /// </summary>
        private void Send(byte cmd, byte[] body)
        {
            var frame = new List<byte> { 0xFE, 0x5C, 0x4B, 0x89 };
            frame.AddRange(BitConverter.GetBytes(body.Length + 19));
            frame.Add(cmd);
            frame.AddRange(new byte[4]);
            frame.AddRange(BitConverter.GetBytes(body.Length));
            frame.AddRange(body);
            frame.AddRange(new byte[] { 0xFF, 0xFF });
            try
            {
                lock (client)
                {
                    client.GetStream().Write(frame.ToArray(), 0, frame.Count);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
