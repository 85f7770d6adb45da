/*
 * Console demo that opens the library's TCP server, polls until at least one LED card has
 * connected, and then works with the first card in the list. With that card it checks that the
 * card is online, reads its parameters, sends one text, sends a two-slot play list and prints what
 * the card reports back. Logs collected during the run are printed before the server is closed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QyLedHelper;

namespace QyLedExample
{
    /// <summary>
    /// 示例：打开服务器，等一张卡连上，读参数、发送并读回播放内容
    /// 参数：端口 播放内容
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The port comes from the first argument and is 9000 if there is none; int.Parse
            // throws on a non-numeric argument.
            var port = args.Length > 0 ? int.Parse(args[0]) : 9000;
            var content = args.Length > 1 ? args[1] : "欢迎光临";
            var qyLed = new QyLed();
            Console.WriteLine("OpenServer: " + qyLed.OpenServer(port));

            // Polls at most 300 times at 100 ms, so it gives up after about 30 seconds and goes
            // straight to printing the logs.
            for (var i = 0; i < 300 && qyLed.GetConnectedList().Count == 0; i++)
            {
                Thread.Sleep(100);//等待Led卡连接
            }
            foreach (var card in qyLed.GetConnectedList())
            {
                Console.WriteLine("card: id {0} ip {1} {2}x{3}", card.id, card.ip, card.width, card.height);
            }
            if (qyLed.GetConnectedList().Count > 0)
            {
                var ip = qyLed.GetConnectedList()[0].ip;
                Console.WriteLine("IsOnline: " + qyLed.IsOnline(ip));
                var para = qyLed.ReadPara(ip);
                Console.WriteLine("ReadPara: color {0} version {1}", para.ledColor, para.version);
                Console.WriteLine("SendPlayList(content): " + qyLed.SendPlayList(ip, content));

                var playList = new PlayList();
                foreach (var text in new[] { content, "下午好" })
                {
                    // Count is read before Add, so slot n runs from 8+4n to 12+4n o'clock: the
                    // first text plays from 8 to 12 and the second from 12 to 16.
                    var list = new MaterialList { beginTime = DateTime.Today.AddHours(8 + 4 * playList.MaterialLists.Count), overTime = DateTime.Today.AddHours(12 + 4 * playList.MaterialLists.Count) };
                    list.playMaterials.Add(new PlayMaterial { content = text, beginDate = DateTime.Today, overDate = DateTime.Today.AddDays(30) });
                    playList.MaterialLists.Add(list);
                }
                Console.WriteLine("SendPlayList(PlayList): " + qyLed.SendPlayList(ip, playList));
                // A null result is treated as an empty list, so nothing is printed.
                foreach (var material in qyLed.ReadPlayList(ip) ?? new List<PlayMaterial>())
                {
                    Console.WriteLine("ReadPlayList: {0:yyyy-MM-dd} - {1:yyyy-MM-dd} {2}", material.beginDate, material.overDate, material.content);
                }
            }
            foreach (var log in qyLed.GetLogs())
            {
                Console.WriteLine(log);
            }
            Console.WriteLine("CloseServer: " + qyLed.CloseServer());
        }
    }
}
