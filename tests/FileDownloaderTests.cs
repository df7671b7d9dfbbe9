/*
 * Runs FileDownloader against a local HttpListener that answers a single request. The tests check
 * that a download replaces the target with the response body and leaves MainClass.progressValue at
 * 100, and that an upload posts a file's bytes unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ModInstallerData;
using Xunit;

namespace ModInstallerData.Tests
{
    // In the BaseDir collection so that no other test's job moves MainClass.progressValue or
    // cancelPacking meanwhile.
    [Collection("BaseDir")]
    public class FileDownloaderTests
    {
        /// <summary>Starts an HTTP server on a free 127.0.0.1 port that answers one request.</summary>
        private static HttpListener Serve(Action<HttpListenerContext> answer, out string url)
        {
            // Port 0 lets the system choose a free port. The probe is stopped at once so the
            // HttpListener can take that port for its prefix.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new();
            listener.Prefixes.Add(url);
            listener.Start();
            // The request is served on a background task so the test thread is free to make the
            // call. Closing the response after the handler ends the client's wait.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                answer(context);
                context.Response.Close();
            });
            return listener;
        }

        [Fact]
        public void DownloadFileReplacesTheFileWithTheBodyAndEndsAtFullProgress()
        {
            // Larger than the 8192-byte buffer, so progress is summed over several reads.
            byte[] body = new byte[20000];
            new Random(6).NextBytes(body);
            string target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The target already holds other text, so the test shows the file is replaced rather
            // than kept or appended to.
            File.WriteAllText(target, "old file");
            // Progress and cancelling are static, so both are reset before the download.
            MainClass.progressValue = 0;
            MainClass.cancelPacking = false;
            using HttpListener listener = Serve(c =>
            {
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }, out string url);

            // The one-request server answers any path and query with the same body.
            FileDownloader.DownloadFile(url + "ModifiedFilesFC6_1/pkg.a3?t=1", target);

            Assert.Equal(body, File.ReadAllBytes(target));
            Assert.Equal(100d, MainClass.progressValue);
            File.Delete(target);
        }

        [Fact]
        public void UploadFilePostsTheLogBytes()
        {
            string log = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(log, "12:00:00 -> System.Exception: crash" + Environment.NewLine);
            byte[] received = null;
            using HttpListener listener = Serve(c =>
            {
                using MemoryStream body = new();
                c.Request.InputStream.CopyTo(body);
                // The body is stored before the response is closed, so received is set by the time
                // UploadFile gets its reply.
                received = body.ToArray();
            }, out string url);

            FileDownloader.UploadFile(url + "FC6/", log);

            Assert.Equal(File.ReadAllBytes(log), received);
            File.Delete(log);
        }
    }
}
