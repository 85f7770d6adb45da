/*
 * Wraps one accepted TCP connection. A background thread reads raw chunks from the socket into a
 * shared list, and callers drain that list with GetBuffers followed by ClearBuffer. GetBuffers
 * records how many chunks it handed out, so ClearBuffer removes only those and keeps chunks that
 * arrived in between; the two calls must be paired in that order. Writes are serialised by locking
 * the client, and a failed send or read closes the session and sets closed, which the server uses
 * to drop it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QyLedHelper
{
    /// <summary>
    /// 一张Led卡的连接
    /// </summary>
    class QySession
    {
        TcpClient client;
        string ip;
        List<byte[]> buffers = new List<byte[]>();
        /// <summary>
        /// Set by GetBuffers and reset by ClearBuffer, so a ClearBuffer without a GetBuffers before
        /// it removes nothing.
        /// </summary>
        int count;//上次取出的条数
        public string endpoint { get; private set; }//连接端口
        public bool closed { get; private set; }

        public QySession(TcpClient client)
        {
            this.client = client;
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            // endpoint keeps both address and port, so two connections from one address stay
            // distinct; ip keeps the address alone.
            endpoint = remote.ToString();
            ip = remote.Address.ToString();
        }
        /// <summary>
        /// 后台接收数据
        /// </summary>
        public void Start()
        {
            var thread_Receive = new Thread(Receive);
            thread_Receive.IsBackground = true;
            thread_Receive.Start();
        }
        public string GetIp()
        {
            return ip;
        }
        /// <summary>
        /// 已接收的数据(副本)，每次接收一条
        /// </summary>
        /// <returns></returns>
        public List<byte[]> GetBuffers()
        {
            lock (buffers)
            {
                count = buffers.Count;
                return new List<byte[]>(buffers);
            }
        }
        /// <summary>
        /// 清除已取出的数据
        /// </summary>
        public void ClearBuffer()
        {
            lock (buffers)
            {
                // Example: GetBuffers sees 3 chunks and 2 more arrive; ClearBuffer removes the
                // first 3 and leaves 2 for the next round.
                buffers.RemoveRange(0, count);
                count = 0;
            }
        }
        public void Send(byte[] buf)
        {
            try
            {
                lock (client)
                {
                    client.GetStream().Write(buf, 0, buf.Length);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }
        public void Close()
        {
            closed = true;
            client.Close();
        }
        private void Receive()
        {
            var buf = new byte[8192];
            try
            {
                int size;
                // Read returns 0 when the peer closes, which ends the loop. Each read becomes one
                // chunk, so a chunk may hold part of a frame or several frames.
                while ((size = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                {
                    var data = new byte[size];
                    Array.Copy(buf, data, size);
                    lock (buffers)
                    {
                        buffers.Add(data);
                    }
                }
            }
            catch (Exception)
            {
                //连接已断开
            }
            // Reached on an orderly close and on any exception, including a Close from another
            // thread that disposes the client, so closed ends up set in every case.
            Close();
        }
    }
}
