using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.TextureConvert;
using WXTextureTools.Application.UnityBridge;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.AppCmdExec
{
    class WXConvertTextExec
    {
        private OptionsConfig config;
        private string outDir;
        /// <summary>
        /// Set only when -force is exactly "true"; it redoes all four steps for every texture.
        /// </summary>
        private bool force;
        /// <summary>
        /// The three per-format force flags are raised by loadData when outDir lacks that format's
        /// directory, so a missing directory is rebuilt for every texture.
        /// </summary>
        private bool force_astc = false;
        private bool force_etc2 = false;
        private bool force_dxt5 = false;
        private string colorSpace;
        private string execRoot;
        /// <summary>
        /// True only when -type is exactly "ASTC"; convertText then stores the record and stops
        /// after the ASTC step.
        /// </summary>
        private bool onlyAstc;
        private string dataDir;
        /// <summary>
        /// Counts failed steps, not textures: a texture whose DXT and ETC2 steps both fail adds 2.
        /// Workers increment it with Interlocked.
        /// </summary>
        private int failedNum;
        private Queue<JSON_DealsFileTextureInfo> textQueue = new Queue<JSON_DealsFileTextureInfo>();
       
        private int MAXTHREAD = Environment.ProcessorCount;
        private BundlePicRecord bundlePicRecord;
        private int total;
        private TextureConvertRecord textureConvertRecord;
        /// <summary>
        /// Incremented inside the textQueue lock when a worker finds the queue empty;
        /// refreshProgress ends when it equals MAXTHREAD.
        /// </summary>
        private int finishThread = 0;
        private string currentFile = "";
        public WXConvertTextExec(OptionsConfig config)
        {
            WXLogger.log("WXConvertTextExec");
            this.config = config;
            this.checkConfig();
            this.todo();
        }
        private void todo()
        {
            this.failedNum = 0;
            this.finishThread = 0;

            this.loadData();
            this.loadRecord();

            // With nothing to convert, Done still runs, saving the record and reporting zero
            // failures.
            if (this.textQueue.Count > 0)
            {
                WXLogger.log(new object[] { "WXConvertTextExec.todo", this.textQueue.Count, this.MAXTHREAD });
                for (int i = 0; i < MAXTHREAD; i++)
                {
                    try
                    {
                        Thread process = new Thread(new ThreadStart(this.processText));
                        process.Start();
                    }
                    catch (Exception e)
                    {
                        WXLogger.log(e);
                        throw new WXException("WXConvertTextExec Wechat Texture Compressed Min create thread failed #01");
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
                    throw new WXException("WXConvertTextExec Wechat Texture Compressed Min create thread failed #01");
                }
            }
            else
            {
                this.Done();
            }
        }
        /// <summary>
        /// The emptiness check and Dequeue share one lock, so two workers never take the same
        /// entry; convertText runs outside the lock, so workers encode in parallel.
        /// </summary>
        private void processText()
        {
            while (true)
            {
                JSON_DealsFileTextureInfo info;
                lock (this.textQueue)
                {
                    if (this.textQueue.Count == 0)
                    {
                        this.finishThread++;
                        break;
                    }
                    info = this.textQueue.Dequeue();
                }
                this.convertText(info);
            }
        }
        private void convertText(JSON_DealsFileTextureInfo info)
        {
            // A texture with no stored record gets a new one carrying its name and size.
            JSON_TextFileRecordFileInfo record = this.textureConvertRecord.getRecord(info.name);
            if (record == null)
            {
                record = new JSON_TextFileRecordFileInfo();
                record.name = info.name;
                record.width = info.width;
                record.height = info.height;
            }

            // 获取输入路径
            string p = outDir + CONST.DS + "png" + CONST.DS + info.width + CONST.DS + info.name + ".png";
            // currentFile is set before the existence check, so progress can show a path that is
            // then skipped.
            this.currentFile = p;
            // With the PNG missing, the texture is only logged; it is neither counted as failed
            // nor recorded.
            if (!File.Exists(p))
            {
                WXLogger.log(new object[] { "WXConvertTextExec.convertText-01", p });
                return;
            }

            // ASTC runs when globally forced, when forced for ASTC, when not yet done, or when the
            // stored colour space differs. For example, a record with astc=true and colorSpace
            // "Gamma" is re-encoded when this run uses "Linear". Output goes to
            // outDir/astc/<width>/<name>.txt.
            WXLogger.log(new object[] { "WXConvertTextExec.convertText-astc", record.name, force, force_astc, !record.astc, record.colorSpace != colorSpace });
            // 判断是否需要进行ASTC压缩
            if (this.force || this.force_astc || !record.astc || record.colorSpace != colorSpace)
            {
                // 目标存储目录检查
                string desc_dir = outDir + CONST.DS + "astc" + CONST.DS + info.width + CONST.DS;
                string desc_p = desc_dir + record.name + ".txt";
                Utils.CheckDir(desc_dir);
                // ASTC压缩并输出到指定位置
                try
                {
                    // info.astc comes from the texture list, not from the record. A thrown
                    // exception marks the step failed, counts it and prints the output path, and
                    // the remaining formats still run.
                    ASTC ASTC_convert = new ASTC(execRoot, p, desc_p, info.astc, info.width, colorSpace);
                    ASTC_convert.convert();
                    record.astc = true;
                }
                catch (Exception e)
                {
                    WXLogger.log(new object[] { "WXConvertTextExec.convertText-astc-error", e });
                    Interlocked.Increment(ref failedNum);
                    record.astc = false;
                    UnityBridgeHandler.ConsoleMessage("Output path:[" + desc_p + "] is failed.");
                }
            }

            // In ASTC-only mode the record is stored at once, and the DXT, ETC2 and PNGmin steps
            // are skipped.
            if (this.onlyAstc)
            {
                //* 色彩空间变更时 DXT、ETC 未重新生成，留待下次完整转化
                if (record.colorSpace != colorSpace)
                {
                    // colorSpace is overwritten just below. Without clearing these flags, a later
                    // full run would see a matching colour space and keep DXT and ETC2 files
                    // encoded for the old one.
                    record.dxt = false;
                    record.etc = false;
                }
                record.colorSpace = colorSpace;
                // Workers share one record store, so setRecord calls are serialised on it.
                lock (this.textureConvertRecord)
                {
                    this.textureConvertRecord.setRecord(record);
                }
                return;
            }

            // DXT follows the same rule as ASTC, using force_dxt5 and record.dxt, and writes
            // outDir/dds/<width>/<name>.txt.
            WXLogger.log(new object[] { "WXConvertTextExec.convertText-dxt", record.name, force, force_dxt5, !record.dxt, record.colorSpace != colorSpace });
            // 判断是否需要进行DXT压缩
            if (this.force || this.force_dxt5 || !record.dxt || record.colorSpace != colorSpace)
            {
                // 目标存储目录检查
                string desc_dir = outDir + CONST.DS + "dds" + CONST.DS + info.width + CONST.DS;
                string desc_p = desc_dir + record.name + ".txt";
                Utils.CheckDir(desc_dir);
                // DXT压缩并输出到指定位置
                try
                {
                    DXT DXT_convert = new DXT(execRoot, p, desc_p, info.width, colorSpace);
                    DXT_convert.convert();
                    record.dxt = true;
                }
                catch (Exception e)
                {
                    WXLogger.log(new object[] { "WXConvertTextExec.convertText-dxt-error", e });
                    Interlocked.Increment(ref failedNum);
                    record.dxt = false;
                    UnityBridgeHandler.ConsoleMessage("Output path:[" + desc_p + "] is failed.");
                }
            }

            // ETC2 follows the same rule, using force_etc2 and record.etc, and writes under
            // outDir/etc2/<width>.
            WXLogger.log(new object[] { "WXConvertTextExec.convertText-etc", record.name, force, force_etc2, !record.etc, record.colorSpace != colorSpace });
            // 判断是否需要进行ETC压缩
            if (this.force || this.force_etc2 || !record.etc || record.colorSpace != colorSpace)
            {
                // 目标存储目录检查
                string desc_dir = outDir + CONST.DS + "etc2" + CONST.DS + info.width + CONST.DS;
                string desc_p = desc_dir + record.name + ".txt";
                Utils.CheckDir(desc_dir);
                // ETC压缩并输出到指定位置
                try
                {
                    ETC2 ETC_convert = new ETC2(execRoot, p, desc_p, info.width, colorSpace);
                    ETC_convert.convert();
                    record.etc = true;
                }
                catch (Exception e)
                {
                    WXLogger.log(new object[] { "WXConvertTextExec.convertText-etc-error", e });
                    Interlocked.Increment(ref failedNum);
                    record.etc = false;
                    UnityBridgeHandler.ConsoleMessage("Output path:[" + desc_p + "] is failed.");
                }
            }

            // PNGmin reads and writes the same path p and is called after the three encoders, so
            // they are given the PNG before it is replaced. This step ignores colour space; only
            // force or record.pngmin triggers it.
            if (this.force || !record.pngmin)
            {
                // PNG压缩
                try
                {
                    PNGmin PNG_convert = new PNGmin(this.execRoot, p, p, info.width);
                    PNG_convert.convert();
                    record.pngmin = true;
                }
                catch (Exception e)
                {
                    WXLogger.log(new object[] { "WXConvertTextExec.convertText-minpng-error", e });
                    Interlocked.Increment(ref failedNum);
                    record.pngmin = false;
                    UnityBridgeHandler.ConsoleMessage("Output path:[" + p + "] is failed.");
                }
            }

            // The colour space is recorded only after every step, so a change triggers re-encoding
            // once for the new value.
            record.colorSpace = colorSpace;
            lock (this.textureConvertRecord)
            {
                this.textureConvertRecord.setRecord(record);
            }
        }

        /// <summary>
        /// Checks for completion before reporting, then sends progress every 300 ms with no start
        /// delay. Entries already taken by a worker count as done even while they are still
        /// converting.
        /// </summary>
        private void refreshProgress()
        {
            while (true)
            {
                if (finishThread == MAXTHREAD)
                {
                    this.Done();
                    break;
                }
                int taskQueueCount = 0;
                lock (this.textQueue)
                {
                    taskQueueCount = this.textQueue.Count;
                }
                UnityBridgeHandler.ProgressMessage(
                    this.total - taskQueueCount,
                    this.total,
                    this.currentFile
                );

                Thread.Sleep(300);
            }
        }

        private void Done()
        {
            this.textureConvertRecord.save();
            WXLogger.log(string.Format("All Asset Textures have been converted! (Failed count: {0})", this.failedNum));
            UnityBridgeHandler.ResponseMsg(string.Format("All Asset Textures have been converted! (Failed count: {0})", this.failedNum));
        }

        private void loadRecord()
        {
            this.textureConvertRecord = new TextureConvertRecord(this.dataDir); 
        }

        private void loadData()
        {
            this.bundlePicRecord = new BundlePicRecord(dataDir, "DEALSFILERECORD.json");
            JSON_DealsFileTextureInfo[] textList = this.bundlePicRecord.loadTextList();
            foreach (JSON_DealsFileTextureInfo info in textList)
            {
                // Names may be URI-escaped in the list, so they are unescaped before forming the
                // png path and the record key; "%20" becomes a space.
                info.name = Uri.UnescapeDataString(info.name);
                this.textQueue.Enqueue(info);
            }
            // total is fixed here and is the denominator of every progress message.
            this.total = textList.Length;

            string d = this.outDir + CONST.DS;
            // When a format directory is absent under outDir, that format is forced for every
            // texture regardless of the record.
            if (!Directory.Exists(d + CONST.DS + "astc")){
                WXLogger.log("WXConvertTextExec.loadData-force-astc");
                this.force_astc = true;
            }
            if (!Directory.Exists(d + CONST.DS + "dds"))
            {
                WXLogger.log("WXConvertTextExec.loadData-force-dxt");
                this.force_dxt5 = true;
            }
            if (!Directory.Exists(d + CONST.DS + "etc2"))
            {
                WXLogger.log("WXConvertTextExec.loadData-force-etc");
                this.force_etc2 = true;
            }
        }

        private void checkConfig()
        {
            this.dataDir = this.config.getConfig("-dataDir");
            this.outDir = this.config.getConfig("-outDir");
            if (this.outDir == null || !Directory.Exists(this.outDir))
            {
                throw new WXException("-outDir [" + this.outDir + "] is not exists!");
            }
            string forceStr = this.config.getConfig("-force");
            // Any value other than exactly "true", including "True" or "1", leaves force off.
            if (forceStr == null)
            {
                this.force = false;
            }
            else if (forceStr == "true")
            {
                this.force = true;
            }
            else
            {
                this.force = false;
            }
            string[] colorSpaceList = new String[] { "Gamma", "Linear" };
            this.colorSpace = this.config.getConfig("-colorSpace");
            // A missing -colorSpace defaults to Gamma; any given value must match Gamma or Linear
            // exactly, case included, or an exception is thrown.
            if (this.colorSpace == null)
            {
                this.colorSpace = "Gamma";
            }
            bool isok = false;
            foreach (string item in colorSpaceList)
            {
                if (item == this.colorSpace)
                {
                    isok = true;
                    break;
                }
            }
            if (!isok)
            {
                throw new WXException("-colorSpace [" + this.colorSpace + "] is illegal!");
            }
            this.execRoot = this.config.getConfig("-execRoot");
            // execRoot must hold all eight tool files listed below, both the extensionless and the
            // .exe variants, whatever the host platform; the first missing file aborts with its
            // path.
            if (this.execRoot == null || !Directory.Exists(this.execRoot))
            {
                throw new WXException("-execRoot [" + this.execRoot + "] is not exists!");
            }
            // 校验依赖文件是否齐全
            string[] need_file = new string[] {
                "astcenc-avx2",
                "astcenc-avx2.exe",
                "astcenc-neon",
                "astcenc-sse4.1.exe",
                "pngquant",
                "pngquant.exe",
                "PVRTexToolCLI",
                "PVRTexToolCLI.exe"
            };
            foreach (string fileName in need_file)
            {
                string filePath = this.execRoot + CONST.DS + fileName;
                if (!File.Exists(filePath))
                {
                    throw new WXException("Necessary file [" + filePath + "] is not exists!");
                }
            }

            // 该命令仅转化为astc，不进行dxt/etc的处理
            string typeStr = this.config.getConfig("-type");
            // Only the exact value "ASTC" enables ASTC-only mode; any other or missing -type runs
            // every format.
            if (typeStr != null && typeStr == "ASTC")
            {
                this.onlyAstc = true;
            }
            else
            {
                this.onlyAstc = false;
            }
        }
    }
}
