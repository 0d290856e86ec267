using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FileExport.Tests
{
    /// <summary>
    /// Serves the bytes a test made over http on 127.0.0.1, at once or slowly.
    /// </summary>
    internal sealed class TestHttpServer : IDisposable
    {
        #region Members

        private readonly HttpListener m_refListener = new HttpListener();
        private readonly Dictionary<string, byte[]> m_refFiles;
        private readonly int m_nChunkDelay;

        #endregion

        /// <summary>
        /// Base url of the server, ending with a slash.
        /// </summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// Starts serving the files, keyed by their escaped path (e.g. "/my%20file.bin").
        /// </summary>
        /// <param name="files">Bytes served for each path.</param>
        /// <param name="chunkDelay">Milliseconds waited after each 1 KiB sent.</param>
        public TestHttpServer(Dictionary<string, byte[]> files, int chunkDelay)
        {
            m_refFiles = files;
            m_nChunkDelay = chunkDelay;

            // HttpListener cannot bind port 0, so a free port is taken from the system and
            // released for the listener to reuse.
            TcpListener refProbe = new TcpListener(IPAddress.Loopback, 0);
            refProbe.Start();
            int nPort = ((IPEndPoint)refProbe.LocalEndpoint).Port;
            refProbe.Stop();

            // HttpListener prefixes must end with a slash.
            BaseUrl = "http://127.0.0.1:" + nPort + "/";
            m_refListener.Prefixes.Add(BaseUrl);
            m_refListener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts a server that sends "/slow.bin" (200 KiB) in about four seconds, for exports still running.
        /// </summary>
        public static TestHttpServer StartSlow()
        {
            return new TestHttpServer(new Dictionary<string, byte[]> { { "/slow.bin", new byte[200 * 1024] } }, 20);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext refContext;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends this loop.
                    refContext = m_refListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on its own pool thread, so a slow download does not
                // hold up the others.
                ThreadPool.QueueUserWorkItem(state => Answer(refContext));
            }
        }

        private void Answer(HttpListenerContext refContext)
        {
            try
            {
                // RawUrl keeps the escaping and any query string, so the key must match exactly.
                // An unknown path throws and the connection is aborted.
                byte[] arrData = m_refFiles[refContext.Request.RawUrl];
                // The length is set before the first write, so the client knows the full size up
                // front.
                refContext.Response.ContentLength64 = arrData.Length;
                for (int nOffset = 0; nOffset < arrData.Length; nOffset += 1024)
                {
                    // Only the last chunk can be shorter. For example, 1500 bytes go as 1024 and
                    // then 476.
                    refContext.Response.OutputStream.Write(arrData, nOffset, Math.Min(1024, arrData.Length - nOffset));
                    refContext.Response.OutputStream.Flush();
                    // For StartSlow, 200 chunks of 1 KiB at 20 ms each take about 4 s.
                    Thread.Sleep(m_nChunkDelay);
                }
                refContext.Response.Close();
            }
            catch (Exception)
            {
                // Aborting resets the connection, so the client sees a failure rather than a
                // short, complete-looking body.
                refContext.Response.Abort();
            }
        }

        public void Dispose()
        {
            m_refListener.Close();
        }
    }
}
