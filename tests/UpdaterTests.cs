/*
 * Tests Updater and FileSystem.GetWorker against ResourceServer, an HTTP server over a temp folder
 * holding bfs/indexes/name files, each with the hash of an index object, and bfs/objects/xx/hash
 * files holding content. An index object lists one hash-and-size line per object. Tests start
 * updaters, wait through WaitFor or RunToEnd until State or Dump shows the run ended, then check
 * stored objects, request counts and states. They cover shared objects, changed or wrong bytes,
 * timeouts, non-200 answers and queuing once two runs hold slots. Tests in the assembly run one at
 * a time, as the updaters share slots and one test binds the configured server URL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Blaze;
using Blaze.FileSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdaterTests
{
    [Fact]
    public void UpdatesIndexesSharingAnObjectOnceAfterConfirm()
    {
        using (var server = new ResourceServer())
        {
            byte[] shared = Encoding.UTF8.GetBytes("shared object");
            byte[] a = Encoding.UTF8.GetBytes("only in a");
            byte[] b = Encoding.UTF8.GetBytes("only in index b");
            server.PutIndex("a", shared, a);
            server.PutIndex("b", shared, b);
            var fs = new FileSystem(TempFolder());
            // ResServer points the updater at this test server.
            var updater = new Updater(fs) { ResServer = server.Url };
            updater.Add("a");
            updater.Add("b");
            updater.Start();
            // A non-silent run stops in Pending after reading the indexes and downloads objects
            // only after Confirm.
            WaitFor(() => updater.State == Updater.Statement.Pending);
            // The shared object counts once: 13 + 9 + 15 = 37 bytes, not the 50 of two indexes
            // that each list it.
            Assert.Equal(shared.Length + a.Length + b.Length, updater.GetStatistics().TotalSize);
            updater.Confirm();
            WaitFor(() => updater.IsDone);

            Assert.Equal(Updater.Statement.Success, updater.State);
            Assert.All(new[] { shared, a, b }, o => Assert.True(fs.CheckObject(ResourceServer.Hash(o), true)));
            // Both indexes list the shared object, yet it was requested once.
            Assert.Equal(1, server.Requests["/bfs/objects/" + ResourceServer.HashedPath(shared)]);
            Assert.Equal(updater.GetStatistics().TotalSize, updater.GetStatistics().DownloadedSize);
            Assert.StartsWith("State:Success", updater.Dump());

            // A second run on the same FileSystem makes no request at all, indexes included.
            int requests = server.Requests.Values.Sum();
            RunToEnd(updater);
            Assert.Equal(Updater.Statement.Success, updater.State);
            Assert.Equal(requests, server.Requests.Values.Sum());
        }
    }

    [Fact]
    public void StrictModeFailsOnAChangedLocalObject()
    {
        using (var server = new ResourceServer())
        {
            byte[] data = Encoding.UTF8.GetBytes("object to be changed");
            server.PutIndex("main", data);
            var fs = new FileSystem(TempFolder());
            var first = new Updater(fs) { ResServer = server.Url, Silent = true };
            first.Add("main");
            RunToEnd(first);
            // The stored object is overwritten in place under its old hash, so only a check of its
            // content can notice the change.
            File.WriteAllText(fs.Root + "/objects/" + ResourceServer.HashedPath(data), "object to be CHANGED");

            // StrictMode fails on the changed object, while a default run afterwards succeeds.
            var strict = new Updater(fs) { ResServer = server.Url, Silent = true, StrictMode = true };
            strict.Add("main");
            RunToEnd(strict);
            Assert.Equal(Updater.Statement.Fail, strict.State);
            var loose = new Updater(fs) { ResServer = server.Url, Silent = true };
            loose.Add("main");
            RunToEnd(loose);
            Assert.Equal(Updater.Statement.Success, loose.State);
        }
    }

    [Fact]
    public void FailsOnAnObjectServedWithWrongBytes()
    {
        using (var server = new ResourceServer())
        {
            byte[] data = Encoding.UTF8.GetBytes("the right bytes");
            server.PutIndex("main", data);
            // The object file now holds bytes whose hash differs from its name, and the run is
            // expected to fail on it.
            File.WriteAllText(server.Folder + "/bfs/objects/" + ResourceServer.HashedPath(data), "the wrong bytes");
            var updater = new Updater(new FileSystem(TempFolder())) { ResServer = server.Url, Silent = true };
            updater.Add("main");
            RunToEnd(updater);
            Assert.Equal(Updater.Statement.Fail, updater.State);
        }
    }

    [Fact]
    public void FailsWhenTheIndexServerDoesNotAnswerInTime()
    {
        using (var slow = new ResourceServer())
        using (var server = new ResourceServer())
        {
            // Held makes the server count the request but never answer; with Timeout 300 each of
            // the two runs has to fail on its own.
            slow.Held.Add("/bfs/indexes/slow");
            server.PutIndex("main", Encoding.UTF8.GetBytes("after the timeouts"));
            for (int i = 0; i < 2; i++)
            {
                var updater = new Updater(new FileSystem(TempFolder())) { ResServer = slow.Url, Silent = true, Timeout = 300 };
                updater.Add("slow");
                RunToEnd(updater);
                Assert.Equal(Updater.Statement.Fail, updater.State);
            }
            // The timed-out runs have freed their slots.
            var next = new Updater(new FileSystem(TempFolder())) { ResServer = server.Url, Silent = true };
            next.Add("main");
            RunToEnd(next);
            Assert.Equal(Updater.Statement.Success, next.State);
        }
    }

    [Fact]
    public void FailsWhenTheIndexIsNotServedWhole()
    {
        // Every found file is answered with status 203 and its full body.
        using (var server = new ResourceServer { Status = 203 })
        {
            server.PutIndex("main", Encoding.UTF8.GetBytes("partly served"));
            // A response left open would hold one of the two connections to the server.
            for (int i = 0; i < 3; i++)
            {
                // With no timeout, only the index thread's failure ends the run.
                var updater = new Updater(new FileSystem(TempFolder())) { ResServer = server.Url, Silent = true, Timeout = 0 };
                updater.Add("main");
                RunToEnd(updater);
                Assert.Equal(Updater.Statement.Fail, updater.State);
            }
        }
    }

    [Fact]
    public void StopEndsARunThatWaitsForConfirm()
    {
        using (var server = new ResourceServer())
        {
            byte[] data = Encoding.UTF8.GetBytes("never downloaded");
            server.PutIndex("main", data);
            var updater = new Updater(new FileSystem(TempFolder())) { ResServer = server.Url };
            updater.Add("main");
            updater.Start();
            WaitFor(() => updater.State == Updater.Statement.Pending);
            // Stop while Pending returns the updater to Idle, and the later Confirm starts no
            // download: the object path is never requested.
            updater.Stop();
            updater.Confirm();
            // A fixed wait, since an absent download raises no event to wait for.
            Thread.Sleep(500);
            Assert.Equal(Updater.Statement.Idle, updater.State);
            Assert.False(server.Requests.ContainsKey("/bfs/objects/" + ResourceServer.HashedPath(data)));
        }
    }

    [Fact]
    public void QueuesAThirdUpdaterUntilASlotFrees()
    {
        using (var server = new ResourceServer())
        {
            server.PutIndex("main", Encoding.UTF8.GetBytes("queued object"));
            // Silent runs go through without Confirm; only the first two stop in Pending and hold
            // their slots.
            Updater[] updaters = Enumerable.Range(0, 4).Select(i => new Updater(new FileSystem(TempFolder())) { ResServer = server.Url, Silent = i >= 2 }).ToArray();
            try
            {
                foreach (Updater updater in updaters)
                {
                    updater.Add("main");
                }
                updaters[0].Start();
                updaters[1].Start();
                WaitFor(() => updaters[0].State == Updater.Statement.Pending && updaters[1].State == Updater.Statement.Pending);
                updaters[2].Start();
                // Both slots are held by Pending runs, so the third is Queued.
                Assert.Equal(Updater.Statement.Queued, updaters[2].State);
                updaters[3].Start();
                updaters[3].Stop();
                // Stop on a queued updater marks it QueuedStop, and starting it again leaves it
                // Idle.
                Assert.Equal(Updater.Statement.QueuedStop, updaters[3].State);
                updaters[3].Start();
                Assert.Equal(Updater.Statement.Idle, updaters[3].State);

                // Confirming the first lets it finish and free a slot, which the silent third
                // takes and completes.
                updaters[0].Confirm();
                WaitFor(() => updaters[2].State == Updater.Statement.Success);
            }
            finally
            {
                // Lets every run end, so that no thread waits for ever.
                Array.ForEach(updaters, u => u.Confirm());
                WaitFor(() => updaters.All(u => u.IsDone));
            }
        }
    }

    [Fact]
    public void WorkerFetchesAFileFromTheConfiguredServerOnce()
    {
        var fs = new FileSystem(TempFolder());
        byte[] data = Encoding.UTF8.GetBytes("fetched by a worker");
        string path;
        // GetWorker takes no server argument, so the server binds the URL from AppConfig's
        // res_server.
        using (var server = new ResourceServer(AppConfigManager.Get<AppConfig>().res_server))
        {
            server.Put(data);
            path = fs.GetWorker("objects/" + ResourceServer.HashedPath(data)).Run();
            Assert.Equal(data, File.ReadAllBytes(path));
        }
        // The server is closed, yet the worker returns the same path, as the file already lies in
        // the local FileSystem.
        Assert.Equal(path, fs.GetWorker("objects/" + ResourceServer.HashedPath(data)).Run());
    }

    internal static string TempFolder()
    {
        // A new GUID per call gives each test and server its own folder.
        string path = Path.Combine(Path.GetTempPath(), "blaze-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for up to 10 seconds, then asserts once more, so a run that timed out
        // fails with the condition still false.
        DateTime deadline = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < deadline)
        {
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    // Starts the updater and waits for its run to end, the queue handed on.
    private static void RunToEnd(Updater updater)
    {
        updater.Start();
        // The run counts as ended once Dump's text shows the update thread as Stopped.
        WaitFor(() => updater.Dump().Contains("UpdateThread:Stopped"));
    }

    /// <summary>
    /// The resource server's layout under Folder/bfs, served over HTTP on 127.0.0.1.
    /// </summary>
    private sealed class ResourceServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public ResourceServer(string url = null)
        {
            if (url == null)
            {
                // Port 0 lets the system pick a free port; the probe is stopped so that
                // HttpListener can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = url;
            Folder = TempFolder();
            // HttpListener prefixes have to end in a slash.
            mListener.Prefixes.Add(url + "/");
            mListener.Start();
            // A background thread does not keep the test process alive.
            new Thread(serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public string Folder { get; private set; }

        /// <summary>
        /// Requests are counted by URL path, held ones included, so tests can assert exact counts.
        /// </summary>
        public ConcurrentDictionary<string, int> Requests { get; } = new ConcurrentDictionary<string, int>();

        // Paths that are never answered.
        public HashSet<string> Held { get; } = new HashSet<string>();

        // The status of answers with a body.
        public int Status { get; set; } = 200;

        public static string Hash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // MD5 as 32 lowercase hex characters without dashes.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string HashedPath(byte[] data)
        {
            string hash = Hash(data);
            // Objects sit in a folder named by the hash's first two characters: a hash ab12... is
            // stored at ab/ab12....
            return hash.Substring(0, 2) + "/" + hash;
        }

        public void Put(byte[] data)
        {
            string path = Folder + "/bfs/objects/" + HashedPath(data);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public void PutIndex(string name, params byte[][] objects)
        {
            var text = new StringBuilder();
            foreach (byte[] data in objects)
            {
                Put(data);
                // One line per object: hash, a space, then the byte length.
                text.Append(Hash(data) + " " + data.Length + "\n");
            }
            byte[] index = Encoding.UTF8.GetBytes(text.ToString());
            // The listing is itself stored as an object, and the named index file holds only its
            // hash, so a client reads the name first and then fetches the listing by hash.
            Put(index);
            Directory.CreateDirectory(Folder + "/bfs/indexes");
            File.WriteAllText(Folder + "/bfs/indexes/" + name, Hash(index));
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends serve.
            mListener.Close();
        }

        private void serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                Requests.AddOrUpdate(path, 1, (key, count) => count + 1);
                if (Held.Contains(path))
                {
                    // A held request gets no response, so the client waits until its own timeout.
                    continue;
                }
                string file = Folder + path;
                // The URL path maps onto Folder, so /bfs/objects/xx/hash reads
                // Folder/bfs/objects/xx/hash; a missing file gets 404 with no body, and a found
                // one gets Status and its bytes.
                context.Response.StatusCode = File.Exists(file) ? Status : 404;
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                // Closing sends the response and frees the connection, which the non-200 test
                // needs for its three runs.
                context.Response.Close();
            }
        }
    }
}
