/*
 * Brings a FileSystem up to date with the named indexes from a resource server, on background
 * threads. Start runs the work on its own thread unless two updaters are already running
 * process-wide; otherwise the updater waits in a static queue, and each finishing run starts the
 * next one from its finally. The run thread loads or downloads every index on a second thread
 * under a timeout, collects the entries whose objects fail CheckObject, and waits in Pending until
 * Confirm is called. MaxParallel threads then drain a shared bag of Workers, after which the files
 * are checked and State ends at Success or Fail. Callers Add index names before Start and poll
 * State, IsDone and GetStatistics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Blaze.FileSystems
{
    /// <summary>
    /// 资源更新器
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Process-wide limit on running updaters; mWorkingCount and mQueuedUpdaters are static and
        /// shared by every instance.
        /// </summary>
        private const int mMaxWorkingCount = 2;
        private static readonly Logging.Log mLog = LogManager.GetLogger(typeof(Updater));
        private static readonly ConcurrentQueue<Updater> mQueuedUpdaters = new ConcurrentQueue<Updater>();
        private static int mWorkingCount;

        /// <summary>
        /// mWorkers holds every worker of the current run, for statistics; mWaittingWorkers holds
        /// those no download thread has taken yet.
        /// </summary>
        private ConcurrentBag<Worker> mWorkers = new ConcurrentBag<Worker>();
        private ConcurrentBag<Worker> mWaittingWorkers = new ConcurrentBag<Worker>();
        private List<Thread> mDownloadThreadList = new List<Thread>();
        private List<IndexFile> mIndexFiles = new List<IndexFile>();
        /// <summary>
        /// Guards the decrements that download threads make to mRunningThreadCount as they exit.
        /// </summary>
        private object mRunningThreadCountLock = new object();
        /// <summary>
        /// A set, so adding the same index name twice fetches it once.
        /// </summary>
        private HashSet<string> mIndexNames = new HashSet<string>();

        private Thread mUpdateThread;
        private bool mDownloadThreadRunFlag;
        private Thread mIndexThread;
        /// <summary>
        /// Set by the index thread when it ends, on success or on error; run polls it.
        /// </summary>
        private bool mIsDownloadIndexsOK;
        private Exception mIndexException;
        private DateTime mStartDownIndexTime;
        private int mRunningThreadCount;
        private FileSystem mFileSystem;
        /// <summary>
        /// Sum of the Size of every entry to download, each cast to int.
        /// </summary>
        private int mTotalSize;
        private bool mConfirmed;
        private string mResServer;

        public Updater(FileSystem fs = null)
        {
            State = Statement.Idle;
            mFileSystem = fs ?? FileSystem.Default;
        }

        public bool IsDone
        {
            // True only in the two end states; a Stop leaves Idle, which is not done.
            get { return State == Statement.Fail || State == Statement.Success; }
        }

        public Statement State { get; protected set; }

        /// <summary>
        /// 索引下载超时时间（毫秒）
        /// </summary>
        public int Timeout { get; set; } = 15000;

        /// <summary>
        /// 并发下载线程数
        /// </summary>
        public int MaxParallel { get; set; } = 5;

        public string ResServer
        {
            get
            {
                // Loaded lazily from AppConfig; a set value wins, and setting null makes the next
                // get read the config again.
                if (mResServer == null)
                {
                    mResServer = AppConfigManager.Get<AppConfig>().res_server;
                }
                return mResServer;
            }
            set { mResServer = value; }
        }

        public bool StrictMode { get; set; }

        public bool Silent { get; set; }

        public void Add(string indexName)
        {
            mLog.Info("[Updater_Thread]新增一个需要检测的索引名:" + indexName);
            mIndexNames.Add(indexName);
        }

        public void Confirm()
        {
            mConfirmed = true;
        }

        public string Dump()
        {
            string threads = "{";
            for (int i = 0; i < mDownloadThreadList.Count; i++)
            {
                threads = string.Concat(threads, i, "-", mDownloadThreadList[i].ThreadState, ";");
            }
            threads += string.Format("工作中线程数:{0};", mRunningThreadCount);
            threads += "}";
            return string.Format("State:{0} UpdateThread:{1} Worker线程组:{2} STA:{3}",
                State,
                mUpdateThread == null ? "null" : mUpdateThread.ThreadState.ToString(),
                threads,
                GetStatistics());
        }

        public Statistics GetStatistics()
        {
            int speed = 0;
            int downloadedSize = 0;
            int remainTime;
            foreach (Worker worker in mWorkers)
            {
                downloadedSize += worker.DownloadedSize;
                speed += worker.Speed;
            }
            // 0 when not downloading and -1 when speed is 0; otherwise integer division, e.g.
            // 10,000,000 total, 2,000,000 done and 400,000 per second gives 20.
            if (State != Statement.Download)
            {
                remainTime = 0;
            }
            else if (speed == 0)
            {
                remainTime = -1;
            }
            else
            {
                remainTime = (mTotalSize - downloadedSize) / speed;
            }
            return new Statistics
            {
                DownloadedSize = downloadedSize,
                EstimatedRemainTime = remainTime,
                Speed = speed,
                TotalSize = mTotalSize
            };
        }

        public void Start()
        {
            mLog.Info("[Updater_Thread]开始更新");
            // Start on a stopped queued updater only resets it to Idle and starts nothing; a
            // second Start is needed.
            if (State == Statement.QueuedStop)
            {
                State = Statement.Idle;
                mLog.Info("[Updater_Thread]在队列中，设置为空闲，返回");
                return;
            }
            // Throws while queued or running.
            if (State != Statement.Idle && State != Statement.Fail && State != Statement.Success)
            {
                mLog.Info(string.Format("[Updater_Thread]状态异常:{0}", State));
                throw new InvalidOperationException();
            }
            // Silent updaters skip waiting for Confirm in the Pending state. Set before queuing,
            // as a queued updater is started by doWork.
            mConfirmed = Silent;
            // Full: the updater waits, and a finishing run dequeues it and calls doWork directly,
            // skipping the checks above.
            if (mWorkingCount >= mMaxWorkingCount)
            {
                mLog.Info(string.Format("[Updater_Thread]并发已满({0}/{1})，加入队列，排队={2}", mWorkingCount, mMaxWorkingCount, mQueuedUpdaters.Count));
                State = Statement.Queued;
                mQueuedUpdaters.Enqueue(this);
                return;
            }
            mLog.Info("[Updater_Thread]确保线程队列已关闭");
            // Ends a thread left from an earlier Start before a new one begins.
            stopUpdaterThread();
            mLog.Info("[Updater_Thread] doWrok");
            doWork();
        }

        public void Stop()
        {
            // A queued updater stays in the static queue; only its State changes.
            if (State == Statement.Queued)
            {
                State = Statement.QueuedStop;
                return;
            }
            // Aborting the run thread still runs run's finally, which frees the slot and starts
            // the next queued updater.
            stopUpdaterThread();
            State = Statement.Idle;
        }

        private IndexFile downloadIndexFile(string indexName)
        {
            // The index bytes give, through GetHashedPath, the object path fetched next; both
            // files are on disk before ReadIndex loads the index.
            string hashedPath = IndexFile.GetHashedPath(File.ReadAllBytes(getWorker("indexes/" + indexName).Run()));
            getWorker("objects/" + hashedPath).Run();
            return mFileSystem.ReadIndex(indexName);
        }

        private void doWork()
        {
            // Counted out in run's finally.
            Interlocked.Increment(ref mWorkingCount);
            mUpdateThread = new Thread(run);
            mUpdateThread.Start();
            mLog.Info("[Updater_Thread]Updater线程启动");
            foreach (string indexName in mIndexNames)
            {
                mLog.Info("    索引名:" + indexName);
            }
        }

        private void run()
        {
            // Reset on every run, as one Updater can be started again after Success or Fail.
            mTotalSize = 0;
            // Workers of an earlier run count neither in the statistics nor as left undone.
            mWorkers = new ConcurrentBag<Worker>();
            mWaittingWorkers = new ConcurrentBag<Worker>();
            State = Statement.Fetch;
            mStartDownIndexTime = DateTime.Now;
            mIsDownloadIndexsOK = false;
            mIndexException = null;
            mIndexThread = new Thread(downloaderIndex);
            mIndexThread.Start();
            try
            {
                // Polls every 100 ms, so the default 15000 allows about 150 checks; Timeout 0 or
                // less waits without limit.
                if (Timeout > 0)
                {
                    while (!mIsDownloadIndexsOK)
                    {
                        if ((DateTime.Now - mStartDownIndexTime).TotalMilliseconds >= Timeout)
                        {
                            mLog.Error("[Updater_Task]下载索引清单超时");
                            State = Statement.Fail;
                            // The index thread is aborted, so it never sets mIsDownloadIndexsOK
                            // for this run.
                            mIndexThread.Abort();
                            return;
                        }
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    while (!mIsDownloadIndexsOK)
                    {
                        Thread.Sleep(100);
                    }
                }
                if (mIndexException != null)
                {
                    // Rethrown here so the catch below sets Fail.
                    throw mIndexException;
                }

                mLog.Info(string.Format("[Updater_Thread]任务启动，已下载索引={0}", mIndexFiles.Count));
                mLog.Info("[Updater_Thread]所有清单文件已准备就绪");
                // Keyed by HashedPath, so an object named in several indexes is downloaded and
                // counted once; only objects CheckObject rejects are kept.
                var entries = new Dictionary<string, IndexEntry>();
                foreach (IndexFile indexFile in mIndexFiles)
                {
                    foreach (IndexEntry entry in indexFile)
                    {
                        if (!entries.ContainsKey(entry.HashedPath) && !mFileSystem.CheckObject(entry.Hash, StrictMode))
                        {
                            entries.Add(entry.HashedPath, entry);
                        }
                    }
                }

                // With nothing to download, Pending and Download are skipped and the run goes
                // straight to Check.
                if (entries.Count > 0)
                {
                    foreach (IndexEntry entry in entries.Values)
                    {
                        mTotalSize += (int)entry.Size;
                    }
                    State = Statement.Pending;
                    // Polls every 10 ms until Confirm or Silent sets mConfirmed.
                    while (!mConfirmed)
                    {
                        Thread.Sleep(10);
                    }
                    mLog.Info(string.Format("[Updater_Thread]开始下载，共{0}个文件（{1:F2}M） 并发={2}", entries.Count, mTotalSize / 1024f / 1024f, MaxParallel));
                    State = Statement.Download;
                    foreach (IndexEntry entry in entries.Values)
                    {
                        Worker worker = getWorker("objects/" + entry.HashedPath);
                        mWorkers.Add(worker);
                        mWaittingWorkers.Add(worker);
                    }
                    startDownLoadThreads();
                    // Each download thread decrements this on exit, so the wait ends when every
                    // thread has ended.
                    while (mRunningThreadCount > 0)
                    {
                        Thread.Sleep(10);
                    }
                    stopDownLoadThreads();
                }

                // Workers left untaken mean the threads stopped early, e.g. each one ended on an
                // exception or MaxParallel was 0.
                if (mWaittingWorkers.Count > 0)
                {
                    mLog.Info("[Updater_Thread]更新被强制终止");
                    State = Statement.Fail;
                    return;
                }

                mLog.Info("[Updater_Thread]所有文件已更新");
                mLog.Verbose(string.Format("[Updater_Thread]开始校验文件系统 严格模式={0}", StrictMode));
                State = Statement.Check;
                // Strict mode checks every entry of every index; otherwise only the entries just
                // downloaded.
                if (StrictMode)
                {
                    foreach (IndexFile indexFile in mIndexFiles)
                    {
                        foreach (IndexEntry entry in indexFile)
                        {
                            if (!mFileSystem.Check(entry, true))
                            {
                                mLog.Error("[Updater_Thread]文件校验失败：" + entry.HashedPath);
                                State = Statement.Fail;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    foreach (IndexEntry entry in entries.Values)
                    {
                        if (!mFileSystem.Check(entry, true))
                        {
                            mLog.Error("[Updater_Thread]文件校验失败：" + entry.HashedPath);
                            State = Statement.Fail;
                            return;
                        }
                    }
                }

                State = Statement.Success;
                mLog.Info("[Updater_Thread]所有文件已校验，更新完成");
            }
            catch (AggregateException e)
            {
                State = Statement.Fail;
                // Flatten merges nested AggregateExceptions into one list of inner exceptions for
                // the log.
                mLog.Error(string.Format("[Updater_Thread]下载索引清单异常：{0}", e.Flatten()));
            }
            catch (Exception e)
            {
                State = Statement.Fail;
                mLog.Error("[Updater_Thread]下载索引清单异常" + e.GetType().Name + "：" + e.Message + " " + e.StackTrace);
            }
            finally
            {
                mLog.Info("[Updater_Thread]准备下一组updater");
                // One slot is freed, so one queued updater is started; the loop retries while
                // TryDequeue fails on a non-empty queue.
                Interlocked.Decrement(ref mWorkingCount);
                while (mQueuedUpdaters.Count > 0)
                {
                    Updater next;
                    if (mQueuedUpdaters.TryDequeue(out next))
                    {
                        mLog.Info("[Updater_Thread]下一组更新开始");
                        next.doWork();
                        break;
                    }
                }
            }
        }

        private void downloaderIndex()
        {
            try
            {
                // Each name is read locally first and downloaded only when ReadIndex returns null.
                mIndexFiles.Clear();
                foreach (string indexName in mIndexNames)
                {
                    IndexFile indexFile = mFileSystem.ReadIndex(indexName);
                    if (indexFile == null)
                    {
                        mIndexFiles.Add(downloadIndexFile(indexName));
                    }
                    else
                    {
                        mIndexFiles.Add(indexFile);
                    }
                }
            }
            catch (Exception e)
            {
                // Handed to run, which fails the update.
                mIndexException = e;
            }
            // Set after the catch, so run stops waiting on success and on failure alike.
            mIsDownloadIndexsOK = true;
        }

        private void downloader()
        {
            try
            {
                Worker worker;
                // Threads share the bag; each takes workers until it is empty or the flag is
                // cleared. A worker's exception ends only that thread.
                while (mDownloadThreadRunFlag && mWaittingWorkers.TryTake(out worker))
                {
                    worker.Run();
                    Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                mLog.Error("[Updater_Thread] EXCEPTION:" + e.Message);
            }
            finally
            {
                lock (mRunningThreadCountLock)
                {
                    mRunningThreadCount--;
                }
            }
        }

        private Worker getWorker(string relativePath)
        {
            Worker worker = mFileSystem.GetWorker(relativePath);
            // Each worker uses this updater's server, not its own config lookup.
            worker.ResServer = ResServer;
            return worker;
        }

        private void startDownLoadThreads()
        {
            stopDownLoadThreads();
            mDownloadThreadRunFlag = true;
            // Set before the threads start, so a thread that ends at once decrements from
            // MaxParallel rather than having its decrement overwritten.
            mRunningThreadCount = MaxParallel;
            for (int i = 0; i < MaxParallel; i++)
            {
                var thread = new Thread(downloader);
                thread.Start();
                mDownloadThreadList.Add(thread);
            }
        }

        private void stopDownLoadThreads()
        {
            if (mDownloadThreadList.Count > 0)
            {
                // Threads are not joined: they stop after their current worker, and the count is
                // zeroed at once.
                mDownloadThreadRunFlag = false;
                mRunningThreadCount = 0;
                mDownloadThreadList.Clear();
            }
        }

        private void stopUpdaterThread()
        {
            if (mUpdateThread != null)
            {
                // Ended here, so that it neither keeps its slot nor sets State later.
                mUpdateThread.Abort();
                mUpdateThread.Join();
                mUpdateThread = null;
            }
            stopDownLoadThreads();
        }

        public struct Statistics
        {
            /// <summary>
            /// Sum of the workers' bytes per second.
            /// </summary>
            public int Speed { get; internal set; }

            public int TotalSize { get; internal set; }

            public int DownloadedSize { get; internal set; }

            /// <summary>
            /// Seconds; 0 outside Download and -1 while speed is 0.
            /// </summary>
            public int EstimatedRemainTime { get; internal set; }

            public override string ToString()
            {
                return string.Format("{0}K/S {1}/{2} ETA:{3}", Speed, DownloadedSize, TotalSize, EstimatedRemainTime);
            }
        }

        /// <summary>
        /// Usual order: Idle, Queued, Fetch, Pending, Download, Check, then Fail or Success;
        /// QueuedStop marks a queued updater that Stop was called on.
        /// </summary>
        public enum Statement
        {
            Idle,
            Queued,
            QueuedStop,
            Fetch,
            Pending,
            Download,
            Check,
            Fail,
            Success,
        }
    }
}
