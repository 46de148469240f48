/*
 * Serves files from a fresh temporary folder over HttpListener on a free loopback port, handling
 * requests one at a time on a background thread. Tests place files with Write or WriteList and
 * build list entries with Entry, whose hashes and size match the given content. Requests counts
 * every request received, 404s included. Dispose closes the listener, which ends the serving loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using TORREBEX.Tools;

// Tests share static state (the thread pool, BackUpHelper, config files beside the program).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TORREBEX.WPF.Update.Tests
{
    /// <summary>
    /// A static web server on 127.0.0.1 serving a folder. As a Windows web server does, it
    /// maps "\" in request paths to "/", and it answers "Range: bytes=N-" with 206.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Created when the field initializes, so each server gets its own empty folder.
        /// </summary>
        public readonly string Root = TempDir();
        public readonly string Url;
        public int Requests;

        public TestServer()
        {
            Url = ClosedUrl();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so a server that is never disposed doesn't keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ucf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A list entry whose MD5 and SM3 are those of the given content.</summary>
        public static WebUpdateFileInfo Entry(int id, string name, string content, string filePath = "", string subPath = ".\\")
        {
            // FileSize is the UTF-8 byte count, so the content "changed" gives 7.
            var data = System.Text.Encoding.UTF8.GetBytes(content);
            var sm3 = new Org.BouncyCastle.Crypto.Digests.SM3Digest();
            sm3.BlockUpdate(data, 0, data.Length);
            var sm3Hash = new byte[32];
            sm3.DoFinal(sm3Hash, 0);
            return new WebUpdateFileInfo
            {
                FileId = id, FileName = name, FilePath = filePath, SubPath = subPath, FileSize = data.Length,
                FileMd5 = Hex(MD5.Create().ComputeHash(data)), FileSm3 = Hex(sm3Hash)
            };
        }

        /// <summary>A port on this machine that nothing listens on.</summary>
        public static string ClosedUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system choose a free port; stopping the probe releases it, so the
            // URL answers nothing until a listener takes it.
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            return url;
        }

        /// <summary>
        /// Upper-case hex without dashes: the bytes 0x0A 0xFF give 0AFF.
        /// </summary>
        public static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "");

        public void WriteList(string relativePath, params WebUpdateFileInfo[] files) => WriteList(relativePath, null, files);

        public void WriteList(string relativePath, string digestAlgorithm, params WebUpdateFileInfo[] files)
        {
            Write(relativePath, new WebUpdateInfo { DigestAlgorithm = digestAlgorithm, Files = files.ToList() }.Serialize());
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, which ends the loop.
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                // Unescaping matches percent-encoded names to files, and backslashes become
                // slashes, so list paths such as ModA\filelist.xml resolve.
                var relative = Uri.UnescapeDataString(context.Request.RawUrl.TrimStart('/')).Replace('\\', '/');
                var path = Path.GetFullPath(Path.Combine(Root, relative));
                var response = context.Response;
                // A path resolving outside Root, for example through .., or a missing file gets
                // 404.
                if (!path.StartsWith(Root) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }
                var data = File.ReadAllBytes(path);
                int from = 0;
                var range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    // Only the bytes=N- form is read: for bytes=4- on a 10-byte file, from is 4,
                    // Content-Range is bytes 4-9/10, and six bytes are sent.
                    from = int.Parse(range.Substring(6).TrimEnd('-'));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                }
                response.ContentLength64 = data.Length - from;
                // Errors from a client that stops reading are ignored, so serving goes on.
                try { response.OutputStream.Write(data, from, data.Length - from); response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
