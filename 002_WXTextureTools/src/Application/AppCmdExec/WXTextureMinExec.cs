/*
 * Processes every file under -sourceDir, and optionally under -assetsBundleDir, into output
 * folders. Asset bundles have their textures exported and are rewritten, firstBundles are
 * unpacked, split and joined, and all other files are copied unchanged. With -do assetListInfo it
 * only replies with the list of asset bundles found. Otherwise firstBundles are handled one at a
 * time on the calling thread, while asset bundles are shared through two locked queues among
 * ProcessorCount worker threads. One more thread reports progress and calls Done once every worker
 * has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using wxlog;
using WXTextureTools.Application.Ignore;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.utils;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.FirstBundle;
using WXTextureTools.Application.UnityBridge;

namespace WXTextureTools.Application.AppCmdExec
{
    /// <summary> 
    /// 对图片压缩
    /// </summary> 
    class WXTextureMinExec
    {
        OptionsConfig config;


        string sourceDir; //压缩文件目录
        string outDir; //压缩输出目录，不必创建目录
        string classDataPath; //classdata.tpk文件， 2018.3. 2019.3,2020.3需要采用不同的文件进行解析
        string doValue;//当前做什么操作


        string assetsBundleDir;
        string assetsBundleOutDir;//资源包 assetsBundle 输出目录  可选
        string assetsOutDir; //图片提取摆哦输出位置 如：XX/Assets/Textures

        bool force; // - 是否 强制输出  否则以 记录为准，当遇到已生成的贴图则不再生成
        /// <summary>
        /// Either Linear or Gamma; Gamma unless -colorSpace is linear in any letter case.
        /// </summary>
        string colorSpace;


        /// <summary>
        /// -do must equal one of these exactly; any other value, including a different letter case,
        /// throws.
        /// </summary>
        private static string[] doKeywordList = {
            "assetListInfo",//输出所有的资源文件列表
            "true"//生成资源文件
        };

        /// <summary>
        /// Rules passed to Utils.ScanDirFiles when scanning both source folders.
        /// </summary>
        static string[] ignoreRules =
{
            CONST.DS + ".svn\\" + CONST.DS,
            CONST.DS + ".git\\" + CONST.DS,
            "\\.DS_store$"
        };

        string dataDir;
        BundlePicRecord bundlePicRecord;//记录本次压缩情况，有增量需求时使用

        IgnoreHandler ignore;


        public WXTextureMinExec(OptionsConfig config)
        {
            WXLogger.log("WXTextureMinExec");

            this.config = config;

            checkConfig();
            todo();
        }


        private void checkConfig()
        {
            sourceDir = config.getConfig("-sourceDir");
            // sourceDir's length is later cut from each scanned path to build output paths, so
            // scanned paths must start with this exact string.
            if (sourceDir == null || !Directory.Exists(sourceDir))
            {
                throw new WXException("-sourceDir [" + sourceDir + "] is not exists!");
            }

            doValue = config.getConfig("-do");
            if (doValue == null)
            {
                throw new WXException("The [-do] option is necessary!");
            }

            bool isMacth = false;
            foreach (var doKey in doKeywordList)
            {
                if (doKey.Equals(doValue))
                {
                    isMacth = true;
                    break;
                }
            }
            if (!isMacth)
            {
                throw new WXException("-do [" + doValue + "] is illegal!");
            }

            // In list mode no output folders are needed, and every check after the bundle-folder
            // check is skipped.
            bool onlyListInfo = doValue.Equals("assetListInfo");

            if (!onlyListInfo)
            {
                // outDir is created if missing, unlike assetsBundleOutDir, which must already
                // exist.
                outDir = config.getConfig("-outDir");
                if (string.IsNullOrEmpty(outDir))
                {
                    throw new WXException("The [-outDir] option is necessary!");
                }
                if (!Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }
            }

            // Textures exported from firstBundles and from asset bundles all go to
            // outDir/Assets/Textures.
            assetsOutDir = outDir + CONST.DS + "Assets" + CONST.DS + "Textures";

            assetsBundleDir = config.getConfig("-assetsBundleDir");
            assetsBundleOutDir = config.getConfig("-assetsBundleOutDir");
            // -assetsBundleDir is optional; outside list mode it also requires an existing
            // -assetsBundleOutDir.
            if (assetsBundleDir != null)
            {
                if (!Directory.Exists(assetsBundleDir))
                {
                    throw new WXException("-assetsBundleDir [" + assetsBundleDir + "] is not exists!");
                }

                if (!onlyListInfo)
                {
                    if (assetsBundleOutDir == null)
                    {
                        throw new WXException("When used -assetsBundleDir[" + assetsBundleDir + "], you must provide -assetsBundleOutDir");
                    }
                    if (!Directory.Exists(assetsBundleOutDir))
                    {
                        throw new WXException("-assetsBundleOutDir [" + assetsBundleOutDir + "] is not exists!");
                    }
                }
            }

            if (onlyListInfo)
            {
                return;
            }

            classDataPath = config.getConfig("-classDataPath");
            if (classDataPath == null || !File.Exists(classDataPath))
            {
                throw new WXException("-classDataPath [" + classDataPath + "] is not exists!");
            }

            string p_force = config.getConfig("-force");
            // force is on only for the value true in any letter case; any other value, or none,
            // leaves it off.
            force = !string.IsNullOrEmpty(p_force) && p_force.ToLower().Equals("true");

            string p_colorSpace = config.getConfig("-colorSpace");
            colorSpace = (!string.IsNullOrEmpty(p_colorSpace) && p_colorSpace.ToLower().Equals("linear")) ? "Linear" : "Gamma";
        }


        // 异步处理
        private Queue<string> abTaskQueue = new Queue<string>();
        /// <summary>
        /// abTaskQueue holds bundles from sourceDir and abTaskQueue2 those from assetsBundleDir;
        /// both are filled before any thread starts, and after that every access is under a lock on
        /// the queue itself.
        /// </summary>
        private Queue<string> abTaskQueue2 = new Queue<string>();
        /// <summary>
        /// The path a worker most recently started, shown in progress messages; any worker may
        /// overwrite it.
        /// </summary>
        private string currentFile = "";

        /// <summary>
        /// One worker per logical processor; refreshProgress calls Done once finishThread reaches
        /// this count.
        /// </summary>
        private int MAXTHREAD = System.Environment.ProcessorCount;
        /// <summary>
        /// total is the combined queue size at start, and progress shows total minus what is still
        /// queued, so it counts bundles taken rather than finished: with total 10 and 3 queued, it
        /// shows 7.
        /// </summary>
        private int total = 0;
        private int finishThread = 0;


        private void todo()
        {
            dataDir = config.getConfig("-dataDir");

            //------配置 ignore
            ignore = new IgnoreHandler(dataDir);
            ignore.cancelRule();//取消自定义规则

            List<string> files = Utils.ScanDirFiles(sourceDir, ignoreRules); // 需要做处理的 数据
            List<string> filesAB;
            if (assetsBundleDir != null)
            {
                filesAB = Utils.ScanDirFiles(assetsBundleDir, ignoreRules);
            }
            else
            {
                filesAB = new List<string>();
            }

            WXLogger.log("WXTextureMinExec files", files.ToArray());
            WXLogger.log("WXTextureMinExec filesAB", filesAB.ToArray());

            List<string> copyFiles = new List<string>();//直接拷贝到输出目录的文件
            List<string> assetBundles = new List<string>();//ab目录，单独处理
            List<string> firstBundles = new List<string>(); // firstBundle 文件，单独处理

            // Order matters: an asset bundle that the ignore rules skip falls through to the
            // firstBundle check and then to copying, and firstBundles are picked out only when
            // needDealFirstBundle allows it.
            foreach (var file in files)
            {
                if (AssetBundleText.IsAssetBundle(file) && !ignore.needIgnore(file))//过滤不予处理 的文件
                {
                    assetBundles.Add(file);
                }
                else if (ignore.needDealFirstBundle() && FirstBundleHandler.IsFirstBundle(file))
                {
                    firstBundles.Add(file);
                }
                else
                {
                    copyFiles.Add(file);
                }
            }

            WXLogger.log("WXTextureMinExec copyFiles", copyFiles.ToArray());
            WXLogger.log("WXTextureMinExec assetBundles", assetBundles.ToArray());
            WXLogger.log("WXTextureMinExec firstBundles", firstBundles.ToArray());

            List<string> copyFiles2 = new List<string>();//直接拷贝到输出目录的文件
            List<string> assetBundles2 = new List<string>();//ab目录，单独处理

            // Files from assetsBundleDir are never treated as firstBundles; each is either a
            // bundle or a plain copy.
            foreach (var file in filesAB)
            {
                if (AssetBundleText.IsAssetBundle(file) && !ignore.needIgnore(file))
                {
                    assetBundles2.Add(file);
                }
                else
                {
                    copyFiles2.Add(file);
                }
            }

            WXLogger.log("WXTextureMinExec copyFiles2", copyFiles2.ToArray());
            WXLogger.log("WXTextureMinExec assetBundles2", assetBundles2.ToArray());

            // List mode lists sourceDir bundles first, then assetsBundleDir bundles not already
            // listed, one per line with the last newline trimmed; nothing is copied or written.
            if (doValue.Equals("assetListInfo"))//--仅输出 有效的资源列表
            {
                string msg = "";
                foreach (var file in assetBundles)
                {
                    msg += file + "\n";
                }

                foreach (var file in assetBundles2)
                {
                    // A path counts as already listed only on an exact string match.
                    bool isHas = false;
                    foreach (var aFile in assetBundles)
                    {
                        if (aFile.Equals(file))
                        {
                            isHas = true;
                            break;
                        }
                    }
                    if (!isHas)
                    {
                        msg += file + "\n";
                    }
                }
                UnityBridgeHandler.ResponseBigMsg(msg.Trim());
                return;
            }


            // The record is created only outside list mode; with force, useRule(false) is applied
            // to it.
            bundlePicRecord = new BundlePicRecord(dataDir, "DEALSFILERECORD.json");
            if (force)
            {
                bundlePicRecord.useRule(false);//强制 输出
            }

            foreach (var file in copyFiles)
            {
                // The path relative to sourceDir is kept: sourceDir C:\in, file C:\in\a\b.png and
                // outDir D:\out give D:\out\a\b.png.
                string outPath = outDir + file.Substring(sourceDir.Length); //不需要 Directory.CreateDirectory(newPath) 会自动建目录
                Utils.CopyFiles(file, outPath);
            }

            foreach (var file in copyFiles2)//直接拷贝文件
            {
                // Same mapping, from assetsBundleDir into assetsBundleOutDir.
                string outPath = assetsBundleOutDir + file.Substring(assetsBundleDir.Length); //不需要 Directory.CreateDirectory(newPath) 会自动建目录
                Utils.CopyFiles(file, outPath);
            }


            // 处理 firstBundle 
            todoDealFirstBundle(firstBundles);

            //处理  需采用异步
            todoDealAB(assetBundles, assetBundles2);
        }


        /// <summary>
        /// Runs on the calling thread before any worker starts, so firstBundles are finished and
        /// recorded before asset bundles begin; each one reuses the unpackTemp folder, emptied
        /// before and deleted after it.
        /// </summary>
        private void todoDealFirstBundle(List<string> firstBundles)
        {
            foreach (var file in firstBundles)
            {
                string tempDir = dataDir + CONST.DS + "unpackTemp";
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                Utils.ClearDir(tempDir);

                FirstBundleHandler firstBundle = new FirstBundleHandler(file, tempDir, classDataPath);

                firstBundle.unpack();//解包

                // Textures go to the shared assetsOutDir with the chosen colorSpace, while the
                // rebuilt bundle keeps its path relative to sourceDir.
                firstBundle.splitText(assetsOutDir, colorSpace, null, false);//对贴图进行输出

                // --结果输出
                string outPath = outDir + file.Substring(sourceDir.Length);
                Utils.CheckDir(Path.GetDirectoryName(outPath));
                firstBundle.join(outPath);

                bundlePicRecord.recordFileDone(firstBundle);//记录为已处理

                Utils.DelectDir(tempDir);
            }
        }


        /// <summary> 
        /// 异步处理 ab包 并 处理 记录保存 信息输出
        /// </summary> 
        private void todoDealAB(List<string> assetBundles, List<string> assetBundles2)
        {
            foreach (var path in assetBundles)
            {
                abTaskQueue.Enqueue(path);
            }

            foreach (var path in assetBundles2)
            {
                abTaskQueue2.Enqueue(path);
            }

            // With no bundles Done runs at once on this thread; otherwise this method returns
            // while the workers run, and Done is called later from the progress thread.
            total = abTaskQueue.Count + abTaskQueue2.Count;


            if (total > 0) //开启异步线程等待
            {
                //----拉起线程 处理 相关任务
                for (int i = 0; i < MAXTHREAD; i++)
                {
                    // A failure to create or start a thread is logged and rethrown as WXException
                    // with a numbered message.
                    try
                    {
                        Thread thed = new System.Threading.Thread(processAB);
                        thed.Start();
                    }
                    catch (Exception e)
                    {
                        WXLogger.log(e);
                        throw new WXException("Wechat Texture Compressed Min create thread failed #01");
                    }
                }

                //-----线程汇报情况
                try
                {
                    Thread thePlan = new System.Threading.Thread(refreshProgress);
                    thePlan.Start();
                }
                catch (Exception e)
                {
                    WXLogger.log(e);
                    throw new WXException("Wechat Texture Compressed Min create thread failed #02");
                }
            }
            else
            {
                Done();
            }
        }


        /// <summary>
        /// Worker loop that takes from abTaskQueue first and falls back to abTaskQueue2 only when
        /// the first is empty, so sourceDir bundles are drawn before assetsBundleDir ones. isMix
        /// picks the input and output roots for the path. The loop ends when both queues are empty,
        /// and the worker then counts itself as finished.
        /// </summary>
        private void processAB()
        {
            while (true)
            {
                //线程工作
                string absPath = null;
                bool isMix = false;

                lock (abTaskQueue)
                {
                    if (abTaskQueue.Count > 0)
                    {
                        absPath = abTaskQueue.Dequeue();
                        isMix = false;
                    }
                }

                if (absPath == null)
                {
                    lock (abTaskQueue2)
                    {
                        if (abTaskQueue2.Count > 0)
                        {
                            absPath = abTaskQueue2.Dequeue();
                            isMix = true;
                        }
                    }
                }

                string localSourceDir;//使用的目录
                string localOutAssetsDir;

                if (isMix)
                {
                    localSourceDir = assetsBundleDir;
                    localOutAssetsDir = assetsBundleOutDir;
                }
                else
                {
                    localSourceDir = sourceDir;
                    localOutAssetsDir = outDir;
                }

                if (absPath != null)
                {
                    //当前一个任务完成
                    ABManage(absPath, localSourceDir, localOutAssetsDir);
                }
                else
                {
                    //当前为空闲线程
                    break;
                }
            }

            // Interlocked keeps concurrent increments from being lost, so the count can reach
            // MAXTHREAD.
            Interlocked.Increment(ref finishThread);
        }


        /// <summary>
        /// Polls every 300 ms: it sums what is still queued under each lock, reports progress, and
        /// calls Done and exits once finishThread equals MAXTHREAD. Because progress is sent before
        /// that check, the last report shows total out of total.
        /// </summary>
        private void refreshProgress()
        {
            while (true)
            {
                int surplus = 0;
                lock (abTaskQueue)
                {
                    surplus += abTaskQueue.Count;
                }

                lock (abTaskQueue2)
                {
                    surplus += abTaskQueue2.Count;
                }

                UnityBridgeHandler.ProgressMessage(total - surplus, total,currentFile);//更新输出信息

                if (finishThread == MAXTHREAD)
                {
                    //子线程执行完成
                    Done();
                    break;
                }

                Thread.Sleep(300);
            }
        }


        /// <summary>
        /// Saves the record and replies 200; called exactly once, either directly when there are no
        /// bundles or from the progress thread.
        /// </summary>
        private void Done()
        {
            bundlePicRecord.save();

            //输出执行结果
            UnityBridgeHandler.ResponseMsg("200");
        }


        /// <summary>
        /// Processes one bundle. It maps path from originDir into fileOutDir and skips the bundle
        /// when the record marks it done and its output exists. Otherwise it exports the textures
        /// to assetsOutDir, writes the rewritten bundle to outPath and records it.
        /// </summary>
        private void ABManage(string path, string originDir, string fileOutDir)
        {
            // Set before the skip check, so skipped bundles also appear in progress messages.
            currentFile = path;

            // 如果这个文件已经生成了就不再生成
            string outPath = fileOutDir + path.Substring(originDir.Length);
            string newPath = Path.GetDirectoryName(outPath);//输出目录

            // Both conditions are needed: a recorded bundle whose output was removed is processed
            // again.
            if (bundlePicRecord.fileIsDone(path) && File.Exists(outPath))
            {
                return;
            }

            if (!Directory.Exists(newPath))
            {
                Directory.CreateDirectory(newPath);
            }

            // Any old output is removed before export, so after a failure outPath holds only what
            // the fallback copy writes.
            if (File.Exists(outPath))
            {
                File.Delete(outPath);
            }

            // Any exception falls back to copying the source bundle unchanged to outPath, and that
            // bundle is not recorded as done.
            try
            {
                AssetBundleText tt = new AssetBundleText(path, classDataPath);
                tt.export(assetsOutDir, outPath, colorSpace, null, false);

                bundlePicRecord.recordFileDone(tt);
            }
            catch (Exception)
            {
                //出现的问题 直接 copy 源文件  以免遗漏资源
                Utils.CopyFiles(path, outPath);
            }
        }

    }
}
