/*
 * Downloads one file, named by a path relative to the file system root, from ResServer + "/bfs/" +
 * that path. The body is streamed into a file under TempDir, which is then moved onto the target,
 * so the target path is written only by that move. DownloadedSize and Speed are updated as the
 * file is read, and Updater sums them for its statistics. Failed attempts are retried after
 * growing waits, and a file already at the target is returned without downloading.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Blaze.FileSystems
{
    /// <summary>
    /// 单个文件的下载器
    /// </summary>
    public class Worker
    {
        private static readonly Logging.Log mLog = LogManager.GetLogger(typeof(FileSystem));

        /// <summary>
        /// 80 KB read buffer, created per attempt and dropped in the finally after each one.
        /// </summary>
        private byte[] mBuffer;
        private readonly FileSystem mFileSystem;
        private readonly string mFullPath;
        private readonly string mRelativePath;
        private string mResServer;
        private string mTempDir;

        public Worker(FileSystem fs, string relativePath)
        {
            mFileSystem = fs;
            mRelativePath = relativePath;
            mFullPath = fs.Root + "/" + relativePath;
        }

        public int DownloadedSize { get; private set; }

        public string ResServer
        {
            get
            {
                if (mResServer == null)
                {
                    mResServer = AppConfigManager.Get<AppConfig>().res_server;
                }
                return mResServer;
            }
            set { mResServer = value; }
        }

        public int Speed { get; private set; }

        public string TempDir
        {
            get
            {
                if (mTempDir == null)
                {
                    mTempDir = mFileSystem.GetTempPath("worker");
                }
                return mTempDir;
            }
        }

        public string Run()
        {
            // An existing file is returned as it is; its content is not checked.
            if (File.Exists(mFullPath))
            {
                return mFullPath;
            }
            return work();
        }

        private string work()
        {
            string url = ResServer + "/bfs/" + mRelativePath;
            string tempPath = TempDir + "/bfs/" + mRelativePath;
            string targetPath = mFileSystem.Root + "/" + mRelativePath;
            int retry = 0;
            FileUtility.EnsureParentDirectory(tempPath);
            while (true)
            {
                try
                {
                    mLog.Info("[Worker_Thread]开始下载：" + url);
                    // Reset on each attempt, so a retry counts only its own bytes.
                    DownloadedSize = 0;
                    var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
                    request.Method = "GET";
                    // Only with a positive HttpReadTimeOut is keep-alive turned off and the
                    // read/write timeout set; otherwise the request defaults stay.
                    if (mFileSystem.HttpReadTimeOut > 0)
                    {
                        request.KeepAlive = false;
                        request.ReadWriteTimeout = mFileSystem.HttpReadTimeOut;
                        mLog.Info(string.Format("[Worker_Thread]HTTP读取超时时间{0}(毫秒)", mFileSystem.HttpReadTimeOut));
                    }
                    var response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string message = string.Format("[Worker_Thread]下载失败：{0} {1}", response.StatusCode, url);
                        mLog.Error(message);
                        // Closed so that its connection is freed.
                        response.Close();
                        // This ApplicationException is not a WebException or IOException, so the
                        // general catch rethrows it without a retry.
                        throw new ApplicationException(message);
                    }

                    using (Stream input = response.GetResponseStream())
                    {
                        // FileMode.Create truncates any temp file left by an earlier attempt.
                        using (FileStream output = File.Open(tempPath, FileMode.Create))
                        {
                            mLog.Info("[Worker_Thread]创建文件：" + url + " => " + tempPath);
                            byte[] buffer = getBuffer();
                            DateTime lastTime = DateTime.Now;
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                DownloadedSize += read;
                                // Speed counts only the last read: 81920 bytes read 0.5 s after
                                // the previous read gives 163840 bytes per second.
                                double seconds = (DateTime.Now - lastTime).TotalSeconds;
                                if (seconds > 0)
                                {
                                    Speed = (int)(read / seconds);
                                }
                                lastTime = DateTime.Now;
                            }
                            // Zeroed so a finished worker adds nothing to Updater's speed.
                            Speed = 0;
                            mLog.Info("[Worker_Thread]下载完成：" + url);
                        }
                        mLog.Info("[Worker_Thread]文件关闭：" + url);
                    }
                    mLog.Info("[Worker_Thread]写入完成：" + tempPath);

                    FileUtility.EnsureParentDirectory(targetPath);
                    // Deleted first, since File.Move throws when the destination exists.
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    File.Move(tempPath, targetPath);
                    mLog.Info("[Worker_Thread]落地完成：" + targetPath);
                    return targetPath;
                }
                catch (WebException e)
                {
                    if (e.Response != null)
                    {
                        e.Response.Close();
                    }
                    // The first three failures of any status are retried; after that Timeout,
                    // KeepAliveFailure and ReceiveFailure keep retrying with no upper count. Waits
                    // grow by one second each time: 1 s, 2 s, 3 s, 4 s.
                    if (retry < 3 || e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.KeepAliveFailure || e.Status == WebExceptionStatus.ReceiveFailure)
                    {
                        mLog.Warn(string.Format("[Worker_Thread]下载异常（重试={0}）：{1} {2} {3}", retry, e.Status, url, e.StackTrace));
                        retry++;
                        Thread.Sleep(retry * 1000);
                        continue;
                    }
                    string message = string.Format("[Worker_Thread]下载失败：{0} {1}", e.Status, url);
                    mLog.Error(message);
                    throw new ApplicationException(message);
                }
                catch (IOException e)
                {
                    // Up to three retries after waits of 1, 2 and 3 seconds; the fourth failure
                    // throws.
                    if (retry < 3)
                    {
                        mLog.Warn(string.Format("[Worker_Thread]落地异常（重试={0}）：{1} {2} {3}", retry, e.Message, url, e.StackTrace));
                        retry++;
                        Thread.Sleep(retry * 1000);
                        continue;
                    }
                    string message = "[Worker_Thread]落地失败：" + e.Message + " " + url;
                    mLog.Error(message);
                    throw new ApplicationException(message);
                }
                catch (Exception e)
                {
                    mLog.Error("[Worker_Thread]其他异常：" + e.GetType().Name + " " + e.Message + " " + url + " " + e.StackTrace);
                    throw;
                }
                finally
                {
                    // Runs after every attempt, including those ended by continue, so each attempt
                    // gets a new buffer.
                    mBuffer = null;
                }
            }
        }

        private byte[] getBuffer()
        {
            if (mBuffer == null)
            {
                mBuffer = new byte[81920];
            }
            return mBuffer;
        }
    }
}
