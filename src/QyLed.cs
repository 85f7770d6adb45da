/*
 * Manages LED cards connected through a QyTcpServer and exposes send and read calls keyed by card
 * IP. OpenServer must run first. It starts one background thread that polls received bytes,
 * decodes frames, answers logins and heartbeats and updates the shared ledCards list, and another
 * that drops cards silent for too long. Public calls look a card up in that list, send a request
 * frame, then sleep or poll until the parser thread sets successTime, id or materials on the same
 * LedCard object. All changes to ledCards go through lock(ledCards).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QyLedHelper
{
    public class QyLed
    {
        /// <summary>
        /// Sent to cards in the allow-connection packet as three digits ("050"). It is also used,
        /// multiplied by 3, as a count of seconds for the removal timeout in ClearTimeoutConnected.
        /// </summary>
        static int heartBeat = 50;
        /// <summary>
        /// Shared by caller threads and both background threads, and every read or change of the
        /// list is done under a lock on it.
        /// </summary>
        List<LedCard> ledCards = new List<LedCard>();
        QyTcpServer qyTcpServer = new QyTcpServer();
        /// <summary>
        /// Created by the first successful OpenServer and never replaced.
        /// </summary>
        Thread thread_ParseBuffer, thread_ClearTimeoutConnected;

        #region 外部函数
        #region 服务器相关
        /// <summary>
        /// 打开通讯服务器
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public int OpenServer(int port)
        {
            // Threads start only when the server opened and only if not yet created, so a second
            // OpenServer, even after CloseServer, reuses the running threads. Both loop forever as
            // background threads, so they do not keep the process alive.
            var code = qyTcpServer.OpenServer(port);
            if (code == CODE.TCPSERVER_SUCCESS)
            {
                if (thread_ParseBuffer == null)
                {
                    thread_ParseBuffer = new Thread(ParseBuffer);//解码数据包
                    thread_ParseBuffer.IsBackground = true;
                    thread_ParseBuffer.Start();
                }
                if (thread_ClearTimeoutConnected == null)
                {
                    thread_ClearTimeoutConnected = new Thread(ClearTimeoutConnected);
                    thread_ClearTimeoutConnected.IsBackground = true;
                    thread_ClearTimeoutConnected.Start();
                }
            }
            return code;
        }
        /// <summary>
        /// 关闭通讯服务器
        /// </summary>
        /// <returns></returns>
        public int CloseServer()
        {
            // Cards are cleared first, so lookups fail at once. After a reopen, new logins and
            // heartbeats rebuild the list.
            lock (ledCards) ledCards.Clear();
            return qyTcpServer.CloseServer();
        }
        /// <summary>
        /// 发送播放列表
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="playList"></param>
        /// <returns></returns>
        public int SendPlayList(string ip, PlayList playList)
        {
            LedCard led;
            // Among cards with this IP, the one heard from most recently is used.
            lock (ledCards) led = ledCards.Where(o => o.ip == ip).OrderByDescending(o => o.lastTime).FirstOrDefault();
            if (led == null) return CODE.LEDCARD_OFFLINE;

            // Checked in this order: card online, at least one list, every list non-empty. An
            // offline card with an empty list therefore reports LEDCARD_OFFLINE.
            if (playList.MaterialLists == null || playList.MaterialLists.Count == 0) return CODE.MATERIALLIST_EMPTY;

            foreach (var item in playList.MaterialLists)
            {
                if (item.playMaterials == null || item.playMaterials.Count == 0) return CODE.MATERIAL_EMPTY;
            }

            // Moves successTime 10 s into the past so no earlier acknowledgement counts. The 0x81
            // case in ParseBuffer sets it to now when the card answers '1'.
            led.successTime = DateTime.Now.AddSeconds(-10);
            var bufs = DataBuffer.PlayListBuffers(playList);
            foreach (var buf in bufs)
            {
                qyTcpServer.SendBuffer(led.endpoint, buf);//发送数据
                // Waits 400 ms between frames. One window of two materials sends three frames,
                // about 1.2 s of sleeps.
                Thread.Sleep(400);
            }
            var timeout = 0;
            // Polls every 10 ms until successTime is less than 3 s old or 300 rounds (at least 3
            // s) pass. An ack received during the 400 ms sleeps counts only if it is still under 3
            // s old when polling starts.
            while (led.successTime.Value.AddSeconds(3) < DateTime.Now && timeout < 300)
            {
                Thread.Sleep(10);
                timeout++;
            }
            if (timeout >= 300) return CODE.PLAYLIST_TIMEOUT;
            return CODE.PLAYLIST_SUCCESS;
        }
        /// <summary>
        /// 设置并播放单一内容
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="content"></param>
        /// <param name="showColor"></param>
        /// <param name="showSpeed"></param>
        /// <param name="showTimes"></param>
        /// <returns></returns>
        public int SendPlayList(
            string ip, 
            string content, 
            ContentType contentType = ContentType.MainBody, 
            ShowFont showFont = ShowFont.SongTi, 
            showSize showSize = showSize.X96,
            ShowColor showColor = ShowColor.Red, 
            ShowType showType = ShowType.RightToLeftMove, 
            int showSpeed = 1, 
            int holdTime = 0, 
            int showTimes = 1,
            DateTime? beginTime = null,
            DateTime? overTime = null)
        {
            // Content is checked before the card lookup, so empty text returns MATERIAL_EMPTY even
            // for an offline card.
            if (string.IsNullOrEmpty(content)) return CODE.MATERIAL_EMPTY;

            LedCard led;
            // Picks the card the same way as the other overload.
            lock (ledCards) led = ledCards.Where(o => o.ip == ip).OrderByDescending(o => o.lastTime).FirstOrDefault();
            if (led == null) return CODE.LEDCARD_OFFLINE;

            // Builds a play list of one window holding one material, then sends it the same way as
            // the other overload.
            var playList = new PlayList();

            // The same two values set the material's date range and the window's time of day. With
            // the defaults, the header window reads "00:00-23:59".
            if (beginTime == null) beginTime = new DateTime(2001, 1, 1, 0, 0, 0);
            if (overTime == null) overTime = new DateTime(2099, 12, 31, 23, 59, 59);
            PlayMaterial material = new PlayMaterial()
            {
                content = content,
                contentType = contentType,
                showFont = showFont,
                showSize = showSize,
                showColor = showColor,
                showType = showType,
                showSpeed = showSpeed,
                holdTime = holdTime,
                showTimes = showTimes,
                beginDate = beginTime.Value,
                overDate = overTime.Value
            };
            //一组播放材料
            MaterialList list = new MaterialList() 
            {
                beginTime = beginTime.Value, 
                overTime = overTime.Value, 
                playMaterials = new List<PlayMaterial>() { material }
            };
            //一段播放时间
            playList.MaterialLists.Add(list);


            // Sends one header frame and one material frame 400 ms apart, then waits up to about 3
            // s for the 0x81 ack.
            led.successTime = DateTime.Now.AddSeconds(-10);
            var bufs = DataBuffer.PlayListBuffers(playList);
            foreach (var buf in bufs)
            {
                qyTcpServer.SendBuffer(led.endpoint, buf);//发送数据
                Thread.Sleep(400);
            }
            var timeout = 0;
            while (led.successTime.Value.AddSeconds(3) < DateTime.Now && timeout < 300)
            {
                Thread.Sleep(10);
                timeout++;
            }
            if (timeout >= 300) return CODE.PLAYLIST_TIMEOUT;
            return CODE.PLAYLIST_SUCCESS;
        }
        #endregion

        #region 参数操作

        /// <summary>
        /// 读取Led卡参数
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public LedCard ReadPara(string ip)
        {
            LedCard led;
            // Takes the first card with this IP, not the most recent one as SendPlayList does.
            lock (ledCards) led = ledCards.FirstOrDefault(o => o.ip == ip);
            if (led == null) return null;
            // Asks only a card whose parameters were never received. The 2 s sleep gives
            // ParseBuffer time to copy id, width, height, color and version into this same object,
            // which is returned either way; id stays empty if no reply came.
            if (string.IsNullOrEmpty(led.id))
            {
                //读取Led卡参数
                byte[] buf = DataBuffer.ReadParaBuffer();
                qyTcpServer.SendBuffer(led.endpoint, buf);//发送数据
                Thread.Sleep(2000);
            }
            return led;
        }
        /// <summary>
        /// 读取播放列表
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public List<PlayMaterial> ReadPlayList(string ip)
        {
            LedCard led;
            lock (ledCards) led = ledCards.FirstOrDefault(o => o.ip == ip);
            if (led == null) return null;

            // null marks the read as pending, and the 0x32 case in ParseBuffer replaces it with
            // the parsed list.
            led.materials = null;

            byte[] buf = DataBuffer.ReadPlayListBuffer();
            qyTcpServer.SendBuffer(led.endpoint, buf);//发送数据

            var timeout = 0;
            // Polls up to 100 times at 10 ms, about 1 s, and returns null if the reply has not
            // been parsed by then.
            while (led.materials == null && timeout < 100)
            {
                Thread.Sleep(10);
                timeout++;
            }            
            return led.materials;
        }

        #endregion
        #region 返回连接列表
        /// <summary>
        /// 返回所有连接卡号的IP信息
        /// </summary>
        /// <returns></returns>
        public List<LedCard> GetConnectedList()
        {
            // Lists only cards whose parameter reply has set id. The list is new but holds the
            // same LedCard objects the background threads keep updating.
            lock (ledCards) return ledCards.Where(o => !string.IsNullOrEmpty(o.id)).ToList();
        }
        /// <summary>
        /// 指定IP卡是否在线
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public bool IsOnline(string ip)
        {
            LedCard led;
            lock (ledCards) led = ledCards.FirstOrDefault(o => o.ip == ip);
            // A card counts as online once it has logged in or sent a heartbeat, even before its
            // parameters are known.
            if (led == null) return false;
            return true;
        }
        #endregion
        #endregion

        #region 内部函数
        #region 解包

        /// <summary>
        /// Runs forever on its own thread, making one pass over all sessions every 10 ms. An
        /// exception is logged and the next pass starts afresh.
        /// </summary>
        private void ParseBuffer()
        {
            while (true)
            {
                try
                {
                    var sessions = qyTcpServer.GetQySessions();
                    foreach (var item in sessions)
                    {
                        var _bufs = item.GetBuffers();
                        if (_bufs.Count == 0) continue;
                        //先清除合法的只剩下没解析的空包或者半包
                        var bufs = new List<byte[]>();
                        // When the chunks end inside an unfinished frame, the session's buffers
                        // are not cleared in this pass and are tried again on a later one.
                        if (!DataDebuffer.ParseListBuffer(_bufs, ref bufs)) continue;

                        // Cleared only after the chunks were fully split into frames.
                        item.ClearBuffer();
                        lock (ledCards)
                        {
                            foreach (var _buf in bufs)
                            {
                                // Stays 0 when ParseMainBuffer rejects a frame before reading its
                                // command, so such frames fall to default.
                                byte cmd = 0;
                                var buf = DataDebuffer.ParseMainBuffer(_buf, ref cmd);
                                switch (cmd)
                                {
                                    case 0x61://登录请求数据包
                                        {
                                            WriteLog(item.endpoint + " 请求登录！");
                                            //允许连接
                                            byte[] _buf_allow = DataBuffer.AllowConnectionBuffer(heartBeat);
                                            item.Send(_buf_allow);
                                            WriteLog("允许" + item.endpoint + "登录！");

                                            // Matched by endpoint here. AddLed then matches by IP,
                                            // so for a known IP it only moves that card's endpoint
                                            // to this connection.
                                            var _led_login = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                            if (_led_login == null)
                                            {
                                                _led_login = new LedCard()
                                                {
                                                    endpoint = item.endpoint,
                                                    ip = item.GetIp(),
                                                    lastTime = DateTime.Now
                                                };
                                                AddLed(_led_login);
                                            }
                                            //读取参数信息
                                            if (string.IsNullOrEmpty(_led_login.id))
                                            {
                                                // Parameters are requested on every login and
                                                // heartbeat until a 0x72 reply sets id.
                                                byte[] bytes = DataBuffer.ReadParaBuffer();
                                                item.Send(bytes);
                                                WriteLog("读取" + item.endpoint + "参数！");
                                            }
                                            break;
                                        }
                                    case 0x81://服务器下发数据应答
                                        {
                                            // The card acknowledges with ASCII '1' as the first
                                            // payload byte, and this is what ends the wait in
                                            // SendPlayList.
                                            if (buf[0] == '1')
                                            {
                                                var _led = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                                if (_led != null) _led.successTime = DateTime.Now;//finish
                                            }
                                            break;
                                        }
                                    case 0x91://卡发送心跳包数据包
                                        {
                                            WriteLog(item.endpoint + " 心跳数据！");
                                            var _led = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                            // A heartbeat from an unknown endpoint registers the
                                            // card just as a login does, so a card that only sends
                                            // heartbeats is still listed.
                                            if (_led == null)
                                            {
                                                _led = new LedCard()
                                                {
                                                    endpoint = item.endpoint,
                                                    ip = item.GetIp(),
                                                    lastTime = DateTime.Now
                                                };
                                                AddLed(_led);
                                            }
                                            //读取参数信息
                                            if (string.IsNullOrEmpty(_led.id))
                                            {
                                                byte[] bytes = DataBuffer.ReadParaBuffer();
                                                item.Send(bytes);
                                                WriteLog("读取" + item.endpoint + "参数！");
                                            }
                                            break;
                                        }
                                    case 0x72://设备指针返回得参数
                                        {
                                            // A payload ParseCardPara cannot read throws, and the
                                            // catch below ends this pass for all sessions.
                                            var para = DataDebuffer.ParseCardPara(buf);
                                            var _led = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                            if (_led != null)
                                            {
                                                // Copies into the existing object, so a caller
                                                // holding it from ReadPara sees the new values.
                                                _led.id = para.id;
                                                _led.width = para.width;
                                                _led.height = para.height;
                                                _led.version = para.version;
                                                _led.ledColor = para.ledColor;
                                                _led.lastTime = DateTime.Now;
                                                WriteLog(string.Format("{0} 参数：宽度{1} ,高度{2},基色{3},固件版本{4},最新通讯时间{5}！",
                                                    item.endpoint, _led.width, _led.height, _led.ledColor, _led.version, _led.lastTime));
                                            }

                                            break;
                                        }
                                    case 0x32:
                                        {
                                            var content = DataDebuffer.ParseContent(buf);
                                            var _led = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                            // Setting materials ends the polling loop in
                                            // ReadPlayList.
                                            if (_led != null) _led.materials = content;
                                            // Builds a readable summary of each material's date
                                            // range and text for the log.
                                            var temp_str = "";
                                            foreach (var material in content)
                                            {
                                                temp_str += "【";
                                                temp_str += material.beginDate.ToString("yyyy年MM月dd日");
                                                temp_str += "—";
                                                temp_str += material.overDate.ToString("yyyy年MM月dd日");
                                                temp_str += "】";
                                                temp_str += material.content;
                                                temp_str += "\r\n";
                                            }
                                            WriteLog(item.endpoint + " 正在播放的内容：" + temp_str);
                                            break;
                                        }
                                    default:
                                        break;
                                }
                                // Any frame from a known endpoint, whatever its command, refreshes
                                // lastTime, which keeps the card from removal by
                                // ClearTimeoutConnected.
                                var _led_last = ledCards.FirstOrDefault(o => o.endpoint == item.endpoint);
                                if (_led_last != null)
                                {
                                    _led_last.lastTime = DateTime.Now;
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("解析接收数据包报错：" + ex.Message);
                }
                Thread.Sleep(10);
            }
        }
        #endregion
        #region 清除超时连接
        /// <summary>
        /// Every 2 s removes cards whose lastTime is older than heartBeat * 3 seconds, 150 s with
        /// the default 50. A card with a null lastTime compares false and stays.
        /// </summary>
        private void ClearTimeoutConnected()
        {
            while (true) 
            {
                try
                {
                    lock (ledCards)
                    {
                        var leds = ledCards.Where(o => o.lastTime < DateTime.Now.AddSeconds(-heartBeat * 3)).ToList();
                        foreach (var led in leds)
                        {
                            ledCards.Remove(led);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("清除超时连接报错：" + ex.Message);
                }
                Thread.Sleep(2000);
            }
        }
        #endregion

        #region 日志功能
        /// <summary>
        /// Log lines shared by both threads. WriteLog empties the list once it passes 1000 entries,
        /// and GetLogs hands the lines out and empties it.
        /// </summary>
        List<string> messages = new List<string>();
        void WriteLog(string msg)
        {
            msg = "[" + DateTime.Now.ToString() + "] " + msg;
            lock (messages)
            {
                messages.Add(msg);
                // On the 1001st entry the whole list is dropped, the new line included.
                if (messages.Count > 1000) messages.Clear();
            }
        }
        /// <summary>
        /// Copies and clears under one lock, so each line is returned at most once.
        /// </summary>
        public List<string> GetLogs()
        {
            var ret = new List<string>();
            lock (messages)
            {
                foreach (var item in messages)
                {
                    ret.Add(item);
                }
                messages.Clear();
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Called only inside lock(ledCards) from ParseBuffer. This is the only place cards are
        /// added, and it keeps one card per IP. A new connection from a known IP moves that card to
        /// the new endpoint, and the card keeps its id and lastTime.
        /// </summary>
        private void AddLed(LedCard _led)
        {
            var led = ledCards.FirstOrDefault(o => o.ip == _led.ip);
            if (led == null)
            {
                ledCards.Add(_led);
            }
            else
            {
                //说明ip下面又进来一个连接
                if (led.endpoint != _led.endpoint)
                {
                    led.endpoint = _led.endpoint;
                }
            }
        }
        #endregion


    }
}
