using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WXTextureTools.Application.DataClean;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.Ignore;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.UnityBridge;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.AppCmdExec
{
    class WXAssetsIgnoreExec
    {
        private OptionsConfig config;
        private string classDataPath;
        private string dataDir;
        private IgnoreHandler ignore;
        private BundlePicRecord bundlePicRecord;
        /// <summary>
        /// One worker thread per logical processor; refreshProgress compares finishThread against
        /// this same count, so the value must not change after the workers start.
        /// </summary>
        private int MAXTHREAD = Environment.ProcessorCount;
        private Queue<string> abTaskQueue = new Queue<string>();
        private DateTime dealStart = DateTime.Now;

        /// <summary>
        /// Counts the workers that found the queue empty and exited; incremented with Interlocked
        /// and polled by refreshProgress.
        /// </summary>
        private int finishThread = 0;
        /// <summary>
        /// The last path any worker picked up, used only in progress messages.
        /// </summary>
        private string currentFile = "";
        private int total = 0;

        public WXAssetsIgnoreExec(OptionsConfig config)
        {
            WXLogger.log("WXAssetsIgnoreExec");
            this.config = config;
            this.checkConfig();
            this.todo();
        }

        private static string[] ignoreRules = new string[] {
            CONST.DS+ ".svn\\"+CONST.DS,
            CONST.DS+ ".git\\"+CONST.DS,
            @"\.DS_store$"
        };

        private void todo()
        {
            // dataDir is not validated by checkConfig; it is handed to IgnoreHandler and
            // BundlePicRecord and is the parent of unpackTemp.
            this.dataDir = this.config.getConfig("-dataDir");

            this.ignore = new IgnoreHandler(this.dataDir);
            this.bundlePicRecord = new BundlePicRecord(this.dataDir, "DEALSFILERECORD.json");
            string[] ignoreBundles = ignore.getIgnoreBundles();
            string[] ignoreTexts = ignore.getIgnoreTexts();
            foreach (string text in ignoreTexts)
            {
                string[] bundleList = bundlePicRecord.findTextInSomeBundles(text);
                foreach (string bundle in bundleList)
                {
                    // A bundle can hold several ignored textures, and the Contains check queues it
                    // only once: texts A and B both found in bundle X give a single X entry.
                    // Bundles for which needIgnore is true are skipped.
                    if (!ignore.needIgnore(bundle) && !abTaskQueue.Contains(bundle))
                    {
                        abTaskQueue.Enqueue(bundle);
                    }
                }
            }

            WXLogger.log(new object[] { "WXAssetsIgnoreExec.todo-abTaskQueue", abTaskQueue.ToArray() });

            // copy兼容处理
            foreach (string bundle in ignoreBundles)
            {
                // Bundles from getIgnoreBundles are copied byte for byte instead of being
                // rewritten; a missing source or an empty destination path skips the copy.
                if (File.Exists(bundle))
                {
                    string bundleDstPath = bundlePicRecord.getBundleDstPath(bundle);
                    if (!string.IsNullOrEmpty(bundleDstPath))
                    {
                        if (File.Exists(bundleDstPath))
                        {
                            // File.Copy without the overwrite flag throws when the target exists,
                            // so any earlier output is removed first.
                            File.Delete(bundleDstPath);
                        }
                        File.Copy(bundle, bundleDstPath);
                    }
                }
            }
            
            WXLogger.log(new object[] { "WXAssetsIgnoreExec.todo-ignoreBundles", ignoreBundles });

            // Timing and counters are reset just before the workers start. total is taken now, so
            // progress is total minus what is still queued: 10 queued with 3 left reads 7 of 10.
            this.dealStart = DateTime.Now;
            this.total = this.abTaskQueue.Count;
            this.finishThread = 0;

            WXLogger.log(new object[] { "WXAssetsIgnoreExec.todo-abTaskQueue.Count", this.abTaskQueue.Count });
            // With an empty queue no threads are started, and Done sends the response directly.
            if (this.abTaskQueue.Count > 0)
            {
                for (int i = 0; i < this.MAXTHREAD; i++)
                {
                    try
                    {
                        Thread process = new Thread(new ThreadStart(this.processAB));
                        process.Start();
                    }
                    catch (Exception e)
                    {
                        WXLogger.log(e);
                        throw new WXException("Wechat Texture Ignore Compressed Min create thread failed #01");
                    }
                }
                try
                {
                    Thread loop = new Thread(new ThreadStart(this.refreshProgress));
                    loop.Start();
                }
                catch (Exception e)
                {
                    WXLogger.log(e);
                    throw new WXException("Wechat Texture Ignore Compressed Min create thread failed #02");
                }
            }
            else
            {
                this.Done();
            }

            WXLogger.log("WXAssetsIgnoreExec.todo-done");
        }

        private void Done()
        {
            UnityBridgeHandler.ResponseMsg("200");
        }

        private void processAB()
        {
            WXLogger.log("WXAssetsIgnoreExec.processAB-while");
            while (true)
            {
                string path = null;
                lock (this.abTaskQueue)
                {
                    if (this.abTaskQueue.Count > 0)
                    {
                        path = this.abTaskQueue.Dequeue();
                    }
                }
                // Each worker counts itself once on exit; refreshProgress waits for this count to
                // reach MAXTHREAD.
                if (string.IsNullOrEmpty(path))
                {
                    Interlocked.Increment(ref this.finishThread);
                    break;
                }
                currentFile = path;
                string dstPath = this.bundlePicRecord.getBundleDstPath(path);

                WXLogger.log(new object[] { "WXAssetsIgnoreExec.processAB", path, dstPath });

                // A source path that no longer exists is still dequeued and counted as progress,
                // but produces no output.
                if (File.Exists(path))
                {
                    // IsFirstBundle checks the file-name suffix and that the content is a WebFile;
                    // those bundles are unpacked into entries, and other bundles are exported
                    // directly.
                    if (FirstBundleHandler.IsFirstBundle(path))
                    {
                        this.FBManage(path, dstPath);
                    }
                    else
                    {
                        this.ABManage(path, dstPath);
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks the first bundle into dataDir/unpackTemp, rewrites its resources and u3d entries
        /// with the ignore handler, reassembles the result at dstPath and deletes the temporary
        /// directory.
        /// </summary>
        private void FBManage(string path, string dstPath)
        {
            string unpackDir = this.dataDir + CONST.DS + "unpackTemp";
            // 父目录不存在就创建它
            if (!Directory.Exists(unpackDir))
            {
                Directory.CreateDirectory(unpackDir);
            }

            // 确保目录是干净的
            Utils.ClearDir(unpackDir);

            // 处理first包
            FirstBundleHandler FirstBundler = new FirstBundleHandler(path, unpackDir, this.classDataPath);
            FirstBundler.unpack();
            // A null output directory and colour space with all=false leave the ignore handler to
            // drive this export; the texture infos it gathers are not read here.
            FirstBundler.splitText(null, null, this.ignore, false);
            FirstBundler.join(dstPath);

            // 清理资源
            Utils.DelectDir(unpackDir);
        }

        /// <summary>
        /// Exports the bundle through AssetBundleText with the ignore handler; any exception falls
        /// back to copying the source unchanged, so dstPath still receives a bundle.
        /// </summary>
        private void ABManage(string path, string dstPath)
        {
            try
            {
                // 初始化一个acb资源处理类
                AssetBundleText ABT = new AssetBundleText(path, this.classDataPath);

                ABT.export(null, dstPath, null, this.ignore, false);
            }
            catch (Exception)
            {
                Utils.CopyFiles(path, dstPath);
            }
        }

        /// <summary>
        /// Polls every 300 ms until all workers have exited, then calls Done once and stops.
        /// </summary>
        private void refreshProgress()
        {
            while (true)
            {
                int taskQueueCount = 0;
                lock (this.abTaskQueue)
                {
                    taskQueueCount = this.abTaskQueue.Count;
                }
                if (this.finishThread < MAXTHREAD)
                {
                    // Compare is negative when dealStart lies more than four seconds in the past,
                    // so messages begin only after about 4 s of work. With a start at t=0, the
                    // first message goes out on the first poll after t=4.
                    if (DateTime.Compare(this.dealStart, System.DateTime.Now.AddSeconds(-4)) < 0)
                    {
                        UnityBridgeHandler.ProgressMessage(
                            this.total - taskQueueCount,
                            this.total,
                            currentFile
                        );
                    }
                }
                else if (this.finishThread == MAXTHREAD)
                {
                    this.Done();
                    WXLogger.log("WXAssetsIgnoreExec.todo-thread-done");

                    break;
                }
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// -classDataPath must name an existing file, because every FirstBundleHandler and
        /// AssetBundleText built later receives it. A null value gives the error message with empty
        /// brackets.
        /// </summary>
        private void checkConfig()
        {
            this.classDataPath = this.config.getConfig("-classDataPath");
            if (this.classDataPath == null || !File.Exists(this.classDataPath))
            {
                throw new WXException("-classDataPath [" + this.classDataPath + "] is not exists!");
            }
        }
    }
}
