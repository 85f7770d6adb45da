/*
 * TCP listener that LED cards connect to. OpenServer starts a background accept loop tied to the
 * listener instance it created, and each accepted client becomes a QySession that starts receiving
 * at once. The sessions list is both the shared collection and the lock guarding listener, so
 * open, close and accept cannot interleave. Closed sessions are purged lazily whenever
 * GetQySessions is called. CloseServer closes every session and clears listener, after which
 * OpenServer can be called again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QyLedHelper
{
    /// <summary>
    /// Led卡连接的TCP服务器
    /// </summary>
    class QyTcpServer
    {
        TcpListener listener;
        List<QySession> sessions = new List<QySession>();

        /// <summary>
        /// 打开服务器，后台接收连接
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public int OpenServer(int port)
        {
            lock (sessions)
            {
                // A second open while already open returns the repeat code and leaves the running
                // listener untouched.
                if (listener != null) return CODE.TCPSERVER_REPEAT;
                var _listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    _listener.Start();
                }
                catch (SocketException)
                {
                    // Start throws when the port cannot be bound, for example when another
                    // listener holds it. listener stays null, so a later call can retry.
                    return CODE.TCPSERVER_FAIL;
                }
                listener = _listener;
                var thread_Accept = new Thread(Accept);
                thread_Accept.IsBackground = true;
                // The listener is passed as state so the accept thread can later tell whether it
                // still belongs to the current server.
                thread_Accept.Start(_listener);
                return CODE.TCPSERVER_SUCCESS;
            }
        }
        /// <summary>
        /// 关闭服务器及所有连接
        /// </summary>
        /// <returns></returns>
        public int CloseServer()
        {
            lock (sessions)
            {
                if (listener == null) return CODE.TCPSERVER_UNOPEN;
                // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the
                // accept thread.
                listener.Stop();
                listener = null;
                foreach (var session in sessions)
                {
                    session.Close();
                }
                sessions.Clear();
                return CODE.TCPSERVER_SUCCESS;
            }
        }
        /// <summary>
        /// 发送数据到指定连接
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="buf"></param>
        public void SendBuffer(string endpoint, byte[] buf)
        {
            foreach (var session in GetQySessions())
            {
                // Matching is by address and port; an endpoint that matches no session is silently
                // ignored.
                if (session.endpoint == endpoint) session.Send(buf);
            }
        }
        /// <summary>
        /// 当前的连接，已断开的移除
        /// </summary>
        /// <returns></returns>
        public List<QySession> GetQySessions()
        {
            lock (sessions)
            {
                // Sessions whose read or send has failed are dropped here, so callers only see
                // open ones.
                sessions.RemoveAll(o => o.closed);
                return new List<QySession>(sessions);
            }
        }
        private void Accept(object state)
        {
            var _listener = (TcpListener)state;
            try
            {
                while (true)
                {
                    var session = new QySession(_listener.AcceptTcpClient());
                    lock (sessions)
                    {
                        //接收过程中服务器已关闭
                        if (listener != _listener)
                        {
                            session.Close();
                            return;
                        }
                        sessions.Add(session);
                    }
                    // Receiving starts only once the session is in the list.
                    session.Start();
                }
            }
            catch (Exception)
            {
                //停止监听
            }
        }
    }
}
