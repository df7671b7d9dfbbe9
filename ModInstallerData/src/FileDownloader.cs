/*
 * Transfers files over HTTP, blocking on each asynchronous call with Result or Wait. Downloads
 * stream the response body to disk in 8 KB chunks. They report percentage progress and check a
 * cancel flag through static fields of MainClass that the caller shares.
 */
using IniParser.Model;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace ModInstallerData
{
    public class FileDownloader
    {
        /// <summary>
        /// Sends the file's bytes as the body of a POST to url, e.g. the log as a crash report;
        /// throws HttpRequestException on a non-success status.
        /// </summary>
        public static void UploadFile(string url, string filename)
        {
            using HttpClient client = new HttpClient();
            using (HttpResponseMessage response = client.PostAsync(url, new ByteArrayContent(File.ReadAllBytes(filename))).Result)
            {
                response.EnsureSuccessStatusCode();
            }
        }

        public static void DownloadFile(string url, string filename)
        {
            // Any existing file is deleted first, so after a failed or cancelled download the file
            // holds at most what this call wrote.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            using HttpClient client = new HttpClient();
            // ResponseHeadersRead makes GetAsync return once the headers arrive. The body is then
            // read from the network stream chunk by chunk instead of being buffered whole in
            // memory.
            using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
            {
                response.EnsureSuccessStatusCode();

                long totalSize = response.Content.Headers.ContentLength ?? -1L;
                using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                {
                    using (Stream file = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 8192, useAsync: true))
                    {
                        var totalRead = 0L;
                        var totalReads = 0L;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;

                        do
                        {
                            var read = stream.ReadAsync(buffer, 0, buffer.Length).Result;
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                file.WriteAsync(buffer, 0, read).Wait();

                                totalRead += read;
                                totalReads += 1;

                                // Progress is exposed through a static field. totalSize comes from
                                // Content-Length, or is -1 when the server sends none, and then
                                // no progress is reported.
                                if (totalSize > 0)
                                    MainClass.progressValue = (((totalRead * 1d) / (totalSize * 1d)) * 100d);
                            }
                        }
                        while (isMoreToRead && !MainClass.cancelPacking);
                    }
                }
            }
        }
    }
}
