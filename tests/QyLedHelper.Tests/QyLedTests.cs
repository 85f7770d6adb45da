/*
 * Integration tests that drive QyLed over real loopback sockets, with LedCardStub instances
 * running on background threads as the connecting cards. Each test opens a server on a free port,
 * waits until the expected number of cards is listed, exercises one feature and closes the server.
 * WaitFor polling is used instead of fixed sleeps because login, heartbeats and replies arrive
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QyLedHelper;
using Stubs;
using Xunit;

namespace QyLedHelper.Tests
{
    /// <summary>
    /// 通过QyLed调用的各项功能，Led卡为stubs/中的替身
    /// </summary>
    public class QyLedTests
    {
        /// <summary>
        /// Binds port 0 so the system picks an unused port, reads the port number, then releases it
        /// for OpenServer to use.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        /// <summary>
        /// Polls every 20 ms for at most ms milliseconds (5000 gives 250 tries), then checks once
        /// more so a condition that became true during the last sleep still counts.
        /// </summary>
        static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            for (var i = 0; i < ms / 20 && !done(); i++)
            {
                Thread.Sleep(20);
            }
            return done();
        }
        /// <summary>
        /// 打开服务器，每个本地地址连上一张替身卡，等到参数读完
        /// </summary>
        static QyLed Open(params string[] localIps)
        {
            var port = FreePort();
            var qyLed = new QyLed();
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.OpenServer(port));
            for (var i = 0; i < localIps.Length; i++)
            {
                // Card i gets an id ending in digit i, width 128+i, height 32, colour 3 and
                // version 12, which the tests below check. Each card binds its own local address,
                // so each is listed under its own ip.
                var thread = new Thread(new LedCardStub("127.0.0.1", port, localIps[i], "A1B2C3D4E5F6070" + i, 128 + i, 32, 3, 12).Run);
                thread.IsBackground = true;
                thread.Start();
            }
            Assert.True(WaitFor(() => qyLed.GetConnectedList().Count == localIps.Length));
            return qyLed;
        }

        [Fact]
        public void OpenServer_Repeat_Fail_CloseServer_Unopen()
        {
            var port = FreePort();
            var qyLed = new QyLed();
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.OpenServer(port));
            Assert.Equal(CODE.TCPSERVER_REPEAT, qyLed.OpenServer(port));
            // A second QyLed cannot bind a port the first one still holds.
            Assert.Equal(CODE.TCPSERVER_FAIL, new QyLed().OpenServer(port));
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.CloseServer());
            Assert.Equal(CODE.TCPSERVER_UNOPEN, qyLed.CloseServer());
            // After CloseServer the same instance can open the same port again.
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.OpenServer(port));
            qyLed.CloseServer();
        }

        [Fact]
        public void CardsLogIn_AreListedAndOnline_UntilCloseServer()
        {
            // Two cards from different loopback addresses, told apart by ip.
            var qyLed = Open("127.0.0.1", "127.0.0.2");
            // Sorted by ip because cards may log in in either order.
            var cards = qyLed.GetConnectedList().OrderBy(o => o.ip).ToList();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, cards.Select(o => o.ip));
            Assert.Equal(new[] { "A1B2C3D4E5F60700", "A1B2C3D4E5F60701" }, cards.Select(o => o.id));
            Assert.Equal(new[] { 128, 129 }, cards.Select(o => o.width));
            Assert.All(cards, o => Assert.Equal(32, o.height));
            Assert.True(qyLed.IsOnline("127.0.0.1"));
            // An address with no connected card is reported offline.
            Assert.False(qyLed.IsOnline("127.0.0.9"));

            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.CloseServer());
            // Closing the server must also empty the connected list.
            Assert.Empty(qyLed.GetConnectedList());
        }

        [Fact]
        public void ReadPara_GivesCardParameters()
        {
            var qyLed = Open("127.0.0.1");
            var para = qyLed.ReadPara("127.0.0.1");
            Assert.Equal("A1B2C3D4E5F60700", para.id);
            Assert.Equal(128, para.width);
            Assert.Equal(32, para.height);
            Assert.Equal(LedColor.FullColor, para.ledColor);
            Assert.Equal(12, para.version);
            qyLed.CloseServer();
        }

        [Fact]
        public void SendContent_ReadsBack_EmptyOrOffline()
        {
            var qyLed = Open("127.0.0.1");
            Assert.Equal(CODE.PLAYLIST_SUCCESS, qyLed.SendPlayList("127.0.0.1", "欢迎光临"));
            var material = Assert.Single(qyLed.ReadPlayList("127.0.0.1"));
            Assert.Equal("欢迎光临", material.content);
            // The plain-text overload must store a fixed default validity range, and reading back
            // must reproduce it.
            Assert.Equal(new DateTime(2001, 1, 1), material.beginDate);
            Assert.Equal(new DateTime(2099, 12, 31), material.overDate);

            Assert.Equal(CODE.MATERIAL_EMPTY, qyLed.SendPlayList("127.0.0.1", ""));
            Assert.Equal(CODE.LEDCARD_OFFLINE, qyLed.SendPlayList("127.0.0.9", "欢迎光临"));
            qyLed.CloseServer();
        }

        [Fact]
        public void SendPlayList_ReadsBackInOrder_EmptyListOrSlot()
        {
            var qyLed = Open("127.0.0.1");
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var playList = new PlayList();
            playList.MaterialLists.Add(new MaterialList { beginTime = DateTime.Today.AddHours(8), overTime = DateTime.Today.AddHours(12) });
            playList.MaterialLists.Add(new MaterialList { beginTime = DateTime.Today.AddHours(12), overTime = DateTime.Today.AddHours(18) });
            var texts = new[] { "早上好", "ABC", "晚上好" };
            for (var i = 0; i < 3; i++)
            {
                // i/2 puts texts 0 and 1 in the first slot and text 2 in the second. Material i
                // runs from month i+1 to month i+6, so the read-back months must be 1,2,3 and
                // 6,7,8 in sending order.
                playList.MaterialLists[i / 2].playMaterials.Add(new PlayMaterial { content = texts[i], beginDate = new DateTime(2026, i + 1, 1), overDate = new DateTime(2026, i + 6, 28) });
            }
            // Each material's id must be a Unix millisecond timestamp taken when the material was
            // created, between before and now.
            Assert.All(playList.MaterialLists.SelectMany(o => o.playMaterials), o => Assert.InRange(long.Parse(o.id), before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            Assert.Equal(CODE.PLAYLIST_SUCCESS, qyLed.SendPlayList("127.0.0.1", playList));
            var materials = qyLed.ReadPlayList("127.0.0.1");
            Assert.Equal(texts, materials.Select(o => o.content));
            Assert.Equal(new[] { 1, 2, 3 }, materials.Select(o => o.beginDate.Month));
            Assert.Equal(new[] { 6, 7, 8 }, materials.Select(o => o.overDate.Month));

            // A list with no slots gives MATERIALLIST_EMPTY. One slot without materials makes the
            // whole list give MATERIAL_EMPTY, even though the other slots are filled.
            Assert.Equal(CODE.MATERIALLIST_EMPTY, qyLed.SendPlayList("127.0.0.1", new PlayList()));
            playList.MaterialLists.Add(new MaterialList());
            Assert.Equal(CODE.MATERIAL_EMPTY, qyLed.SendPlayList("127.0.0.1", playList));
            qyLed.CloseServer();
        }

        [Fact]
        public void GetLogs_GivesLinesSinceLastCall()
        {
            var qyLed = Open("127.0.0.1");
            var logs = new List<string>();
            Assert.True(WaitFor(() =>
            {
                // Lines are accumulated across polls because each GetLogs call returns only the
                // lines added since the previous call.
                logs.AddRange(qyLed.GetLogs());
                return logs.Any(o => o.Contains("参数："));
            }));
            Assert.Contains(logs, o => o.Contains("请求登录"));
            // Right after draining, the next call must return nothing.
            Assert.Empty(qyLed.GetLogs());
            qyLed.CloseServer();
        }

        [Fact]
        public void SilentCard_IsDropped_ItsHeartbeatBringsItBack()
        {
            var qyLed = Open("127.0.0.1");
            // Backdating lastTime by ten minutes makes the card look silent, so it must go
            // offline. The test relies on the listed object being the one QyLed tracks. The card's
            // next heartbeat must bring it back into the list within 8 seconds.
            qyLed.GetConnectedList()[0].lastTime = DateTime.Now.AddMinutes(-10);
            Assert.True(WaitFor(() => !qyLed.IsOnline("127.0.0.1")));
            Assert.True(WaitFor(() => qyLed.GetConnectedList().Count == 1, 8000));
            qyLed.CloseServer();
        }
    }
}
