/*
 * Covers the runtime helpers: launch argument parsing, id allocation and id-keyed object storage,
 * the task queue, timers, a worker thread and a thread pool, process start and shutdown, and
 * password-protected unzip. LaunchhArgs, IdentityMng.GetInstance and FixedTimerMng are shared
 * static state, and each test that uses them sets them up itself. Threads, pool tasks and
 * processes finish outside the test thread, so their results are polled with Wait.Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CsUtility_ns;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Dordelix.Tests.CsUtility
{
    public class RuntimeTests
    {
        [Fact]
        public void LaunchArgsAreReadInPairs()
        {
            // Arguments come as name-value pairs: an empty array or an odd count is refused.
            Assert.False(LaunchhArgs.ParseArgs(new string[0], false));
            Assert.False(LaunchhArgs.ParseArgs(new[] { "-a" }, false));
            Assert.True(LaunchhArgs.ParseArgs(new[] { "-main_ip", "127.0.0.1", "-x", "1" }, true));
            Assert.True(LaunchhArgs.ArgIsExist("-main_ip"));
            Assert.Equal("127.0.0.1", LaunchhArgs.GetArgByName("-main_ip"));
            Assert.Equal("", LaunchhArgs.GetArgByName("-none"));
            // Tokens are joined in the given order, each followed by a space, with one extra space
            // at the start.
            Assert.Equal(" -main_ip 127.0.0.1 -x 1 ", LaunchhArgs.GetCombineParamStr());
            // Called with false, a later parse updates -x from 1 to 2.
            Assert.True(LaunchhArgs.ParseArgs(new[] { "-x", "2" }, false));
            Assert.Equal("2", LaunchhArgs.GetArgByName("-x"));
        }

        /// <summary>
        /// Narrows the id range to 1..3, so the range runs out after three calls.
        /// </summary>
        private class SmallIds : IdentityMng
        {
            public SmallIds() { m_startid = 1; m_endid = 3; }
        }

        private class Obj : IdObjBase
        {
            public Obj(long id) { att_objId = id; }
        }

        [Fact]
        public void IdsAreUniqueUntilTheRangeIsUsedAndObjectsAreKeptById()
        {
            var ids = new SmallIds();
            // The three gen calls must give 1, 2 and 3 once each, in any order.
            var got = new HashSet<long> { ids.gen(), ids.gen(), ids.gen() };
            Assert.Equal(new HashSet<long> { 1, 2, 3 }, got);
            Assert.False(ids.isCanGen());
            Assert.Throws<Exception>(() => ids.gen());
            // pop returns an id to the pool, so the next gen hands back 2. Popping an id that was
            // never handed out throws.
            ids.pop(2);
            Assert.Equal(2, ids.gen());
            Assert.Throws<Exception>(() => ids.pop(99));
            long a = IdentityMng.GetInstance().gen();
            // The shared instance draws six-digit ids.
            Assert.InRange(a, 100001, 999999);

            var mng = new IdObjMngBase();
            var o = new Obj(7);
            Assert.True(mng.addObj(7, o));
            // A duplicate id or a null object is refused. Removal works by object or by id, and
            // the second removal fails because 7 is already gone.
            Assert.False(mng.addObj(7, new Obj(7)));
            Assert.False(mng.addObj(8, null));
            Assert.Same(o, mng.findObjById(7));
            Assert.Null(mng.findObjById(8));
            Assert.True(mng.removeObj(o));
            Assert.False(mng.removeObj(7));
            Assert.Equal(0, mng.getObjCount());
        }

        [Fact]
        public void TaskSetRunsQueuedTasksInOrderPastAFailingOne()
        {
            var set = new TaskSet();
            var ran = new List<object>();
            set.appendTask(new TaskSet.TaskAndFunc(p => ran.Add(p), 1));
            set.appendTask(new TaskSet.TaskAndFunc(p => throw new InvalidOperationException("boom"), 2));
            set.appendTask(new TaskSet.TaskAndFunc(p => { ran.Add(p); set.appendTask(new TaskSet.TaskAndFunc(q => ran.Add(q), 4)); }, 3));
            // The throwing task is skipped and processing continues. A task appended while running
            // waits for the next taskProcess call, so 4 appears only after the second run.
            set.taskProcess(true);
            Assert.Equal(new List<object> { 1, 3 }, ran);
            set.taskProcess(true);
            Assert.Equal(new List<object> { 1, 3, 4 }, ran);
        }

        [Fact]
        public void TimersThreadsAndPoolRunTheirWork()
        {
            var timer = new RTimer();
            timer.captureTime();
            Thread.Sleep(120);
            timer.captureTime();
            // The interval is in seconds, about 0.12 after the 120 ms sleep. The upper bound of
            // 2.0 allows for slow machines.
            Assert.InRange(timer.getIntervalTime(), 0.1, 2.0);

            int fired = 0, firedAtCreate = 0;
            var mng = FixedTimerMng.GetInstance();
            FixedTimer ft = mng.createFixedTimer(1.0f, () => fired++);
            // The third argument fires the callback once at creation.
            mng.createFixedTimer(5.0f, () => firedAtCreate++, true);
            Assert.Equal(1, firedAtCreate);
            // Time adds up across updates: 0.6 + 0.6 = 1.2 passes the 1.0 period, so the callback
            // fires once.
            mng.updateMng(0.6f);
            Assert.Equal(0, fired);
            mng.updateMng(0.6f);
            Assert.Equal(1, fired);
            Assert.True(mng.removeFixedTimer(ft));
            mng.updateMng(1.0f);
            Assert.Equal(2, fired); // removal is deferred by one update
            mng.updateMng(1.0f);
            Assert.Equal(2, fired);
            // Once the timer is gone, a second removal returns false.
            Assert.False(mng.removeFixedTimer(ft));
            FixedTimerMng.ShutdownInstance();

            var th = new CsThread();
            th.startThread("test_thread");
            string threadName = null;
            // The task runs on the worker thread, which startThread named test_thread.
            th.appendTask(new TaskSet.TaskAndFunc(p => threadName = Thread.CurrentThread.Name, null));
            Assert.True(Wait.Until(() => threadName != null));
            Assert.Equal("test_thread", threadName);
            th.endThread();

            var pool = new CsThreadPool();
            // A pool of zero threads is refused.
            Assert.False(pool.startPool(0));
            Assert.True(pool.startPool(2));
            var names = new HashSet<string>();
            for (int i = 0; i < 4; i++)
                pool.appendPoolTask(new TaskSet.TaskAndFunc(p => { lock (names) names.Add(Thread.CurrentThread.Name); }, null));
            // Four tasks go to two workers. The set of thread names must reach two, showing that
            // both threads took work.
            Assert.True(Wait.Until(() => { lock (names) return names.Count == 2; }));
            pool.endPool();
        }

        [Fact]
        public void ProcessesAreStartedFoundAndShutDown()
        {
            string dir = Wait.TempDir();
            // A copy of sleep with a unique name, so lookups by name find only processes started
            // here.
            string exe = Path.Combine(dir, "dxtestsleep");
            File.Copy("/bin/sleep", exe);
            using (var p = System.Diagnostics.Process.Start("chmod", "+x " + exe)) p.WaitForExit();
            Assert.False(ProcessMng.ProcessIsExist("dxtestsleep"));
            // The last argument, 1, goes to sleep, so the process ends by itself after about a
            // second. Lookups accept the name with or without .exe.
            Assert.True(ProcessMng.StartProcess(exe, true, true, "1"));
            Assert.True(Wait.Until(() => ProcessMng.ProcessIsExist("dxtestsleep.exe")));
            Assert.True(Wait.Until(() => !ProcessMng.ProcessIsExist("dxtestsleep")));
            Assert.False(ProcessMng.StartProcess(Path.Combine(dir, "missing.exe"), true, true, ""));

            // a copy started apart from this process is shut down
            using (var p = System.Diagnostics.Process.Start("sh", "-c \"setsid " + exe + " 30 > /dev/null 2>&1 &\"")) p.WaitForExit();
            Assert.True(Wait.Until(() => ProcessMng.ProcessIsExist("dxtestsleep")));
            Assert.True(ProcessMng.ShutdownExistProcess("dxtestsleep.exe", false));
            Assert.True(Wait.Until(() => !ProcessMng.ProcessIsExist("dxtestsleep")));
            // Nothing is left to shut down, so the call returns false.
            Assert.False(ProcessMng.ShutdownExistProcess("dxtestsleep", false));
        }

        /// <summary>
        /// Records the result passed to OnFinished; null means OnFinished was never called.
        /// </summary>
        private class Done : ZipUtility.UnzipCallback
        {
            public bool? m_result;
            public override void OnFinished(bool result) { m_result = result; }
        }

        [Fact]
        public void UnzipExtractsWithTheRightPasswordOnly()
        {
            string src = Wait.TempDir();
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "a.txt"), "firmware");
            string zip = Path.Combine(Wait.TempDir(), "Package.zip");
            // SharpZipLib's FastZip builds a password-protected archive of the folder, recursing
            // into sub.
            new FastZip { Password = "pw1" }.CreateZip(zip, src, true, null);

            string bad = Wait.TempDir();
            var cbBad = new Done();
            // The result is checked right after the call, so UnzipFile must call OnFinished before
            // it returns.
            ZipUtility.UnzipFile(zip, bad, "wrong", cbBad);
            Assert.False(cbBad.m_result);

            string good = Wait.TempDir();
            var cb = new Done();
            ZipUtility.UnzipFile(zip, good, "pw1", cb);
            Assert.True(cb.m_result);
            Assert.Equal("firmware", File.ReadAllText(Path.Combine(good, "sub", "a.txt")));

            var cbMissing = new Done();
            // A missing archive also reports false through the callback.
            ZipUtility.UnzipFile(zip + ".none", good, "pw1", cbMissing);
            Assert.False(cbMissing.m_result);
        }
    }
}
