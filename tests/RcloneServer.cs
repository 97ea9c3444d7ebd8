using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels;
using Xunit;

namespace WebDAVUtil.Tests
{
    /// <summary>
    /// Starts Debian's rclone serving a temporary folder on a free loopback port (webdav: the VA Cloud replacement; http: the MIDEA stand-in).
    /// </summary>
    public sealed class RcloneServer : IDisposable
    {
        private readonly Process _process;

        public RcloneServer(string kind, string folder)
        {
            Folder = folder;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = string.Format("http://127.0.0.1:{0}/", port);
            _process = Process.Start(new ProcessStartInfo("rclone", string.Format("serve {0} \"{1}\" --addr 127.0.0.1:{2}", kind, folder, port)) { UseShellExecute = false });
            for (Stopwatch sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                }
            }
            throw new InvalidOperationException("rclone did not start");
        }

        public string Folder { get; }

        public string Address { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// One VA Cloud replacement for all tests that use it; DpSettings and the signed-in user point at it.
    /// </summary>
    public sealed class VACloudFixture : IDisposable
    {
        public VACloudFixture()
        {
            Server = new RcloneServer("webdav", Directory.CreateTempSubdirectory("vacloud").FullName);
            DpSettings.Instance.VACloudAddress = Server.Address;
            MainUtilVM.Instance.DpUserInfo = new DpUserInfo("1000", false);
        }

        public RcloneServer Server { get; }

        /// <summary>
        /// Empties the served folder, so each test starts from a new server.
        /// </summary>
        public void Clear()
        {
            foreach (string entry in Directory.GetFileSystemEntries(Server.Folder))
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Server.Folder, true);
        }
    }

    [CollectionDefinition("VACloud")]
    public class VACloudCollection : ICollectionFixture<VACloudFixture>
    {
    }
}
