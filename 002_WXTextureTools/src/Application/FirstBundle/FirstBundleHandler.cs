/*
 * Edits the first WebGL data bundle, a WebFile container, by unpacking its entries to files,
 * rewriting two of them and packing them back. unpack must run first: it parses the container into
 * webFile, writes each entry to unpackDir/temp and sets unpacked, which splitText and slimText
 * check. splitText exports textures from the resources and u3d data entries and gathers their
 * texture infos. slim loads a JSON_SlimConf and applies it to the same two entries. Both write a
 * .wxbak copy and swap it in. join then writes a header built from webFile, with offsets taken
 * from the current temp file sizes, followed by the file contents.
 */
using AssetStudio;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using WXTextureTools.Application.Ignore;
using WXTextureTools.Application.lib;
using WXTextureTools.Application.Record;
using WXTextureTools.Application.Texture;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.FirstBundle
{
    class FirstBundleHandler
    {
        private string path;
        private string unpackDir;
        private string classDataPath;

        /// <summary>
        /// unpackDir/temp: unpack writes each entry here, the rewrite steps replace files in it,
        /// and join reads the files back.
        /// </summary>
        private string tempDir;
        private string outPath;

        /// <summary>
        /// Set only after every entry has been written without error.
        /// </summary>
        private bool unpacked = false;
        private WebFile webFile;
        private JSON_SlimConf slimConf;
        private List<JSON_DealsFileTextureInfo> texturesInfo = new List<JSON_DealsFileTextureInfo>();
        private FirstBundleDel fbDel;
        public FirstBundleHandler(string path, string unpackDir, string classDataPath)
        {
            this.path = path;
            this.unpackDir = unpackDir;
            this.classDataPath = classDataPath;
            tempDir = this.unpackDir + CONST.DS + "temp";
        }

        public string getOriginPath()
        {
            return this.path;
        }

        /// <summary>
        /// Returns null until join has completed.
        /// </summary>
        public string getDstPath()
        {
            return this.outPath;
        }

        public void unpack()
        {
            FileReader reader = new FileReader(path);
            try
            {
                if (reader.FileType != FileType.WebFile)
                {
                    throw new WXException("File [" + this.path + "] is not WebFile, cannot unpack.");
                }

                this.webFile = new WebFile(reader);

                if (!Directory.Exists(this.tempDir))
                {
                    Directory.CreateDirectory(this.tempDir);
                }

                // The trailing separator makes the prefix check exact. With temp at C:\x\temp, an
                // entry resolving to C:\x\temp2\a would otherwise pass StartsWith.
                string tempDirFull = Path.GetFullPath(this.tempDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                foreach (var file in this.webFile.fileList)
                {
                    // GetFullPath collapses .. segments, so an entry name that climbs out of temp
                    // fails the check below and the whole unpack is abandoned.
                    string tempFilePath = Path.GetFullPath(this.tempDir + CONST.DS + file.fileName);
                    if (!tempFilePath.StartsWith(tempDirFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new WXException("File [" + this.path + "] contains invalid entry name [" + file.fileName + "], cannot unpack.");
                    }

                    // Each entry is read into one buffer of its full stream length and written
                    // with FileMode.Create, replacing any file already in temp.
                    byte[] tempBuffer = new byte[file.stream.Length];
                    file.stream.Read(tempBuffer, 0, tempBuffer.Length);

                    FileStream tempFileStream = new FileStream(tempFilePath, FileMode.Create);
                    BinaryWriter tempBinaryWriter = new BinaryWriter(tempFileStream);
                    tempBinaryWriter.Write(tempBuffer);

                    tempBinaryWriter.Close();
                    tempFileStream.Close();
                }
            }
            finally
            {
                // The reader is disposed whether or not unpacking succeeded; after a failure,
                // unpacked stays false.
                reader.Dispose();
            }

            unpacked = true;
        }
        /// <summary>
        /// Replaces global-metadata.dat in temp with an empty file rather than removing it, so a
        /// later join that looks for that file still finds one.
        /// </summary>
        public void delMetadata()
        {
            string fileName = this.tempDir + CONST.DS + "global-metadata.dat";
            File.Delete(fileName);
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write("");
                }
            }
        }

        public void slim(string confPath, string dataDir)
        {
            fbDel = new FirstBundleDel(dataDir);
            string fileContent = "";
            using (FileStream fs = new FileStream(confPath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    fileContent = sr.ReadToEnd();
                }
            }


            // Any exception from parsing or from slimText is logged and turned into the single
            // "fbSlim failed." error; a null parse result ends the same way.
            try
            {
                // This local shadows the field and is copied into it before slimText, which reads
                // the field.
                JSON_SlimConf slimConf = JsonMapper.ToObject<JSON_SlimConf>(fileContent);
                if (slimConf != null)
                {
                    this.slimConf = slimConf;

                    slimText();
                    return;
                }
                
            }
            catch (Exception e)
            {
                WXLogger.log(new object[] { "FirstBundleHandler.slim.Exception", e });
            }

            throw new WXException("fbSlim failed.");
        }
        public List<JSON_DealsFileTextureInfo> getTextureInfos()
        {
            return this.texturesInfo;
        }
        public void join(string outPath)
        {
            using (BinaryWriter bw = new BinaryWriter(new FileStream(outPath, FileMode.Create)))
            {
                // Writes startBytes, then a 4-byte header size, then for each entry a 4-byte
                // offset, length and path length followed by the path bytes, then every entry's
                // content in the same order. Integers use BitConverter byte order.
                bw.Write(this.webFile.startBytes);
                // sumOffset is where the content starts. With 16 start bytes and paths of 10 and
                // 20 bytes, it is 16+4+(12+10)+(12+20) = 74.
                int sumOffset = this.webFile.startBytes.Length + 4;
                foreach (WebFile.WebData data in this.webFile.dataList)
                {
                    sumOffset += (4 + 4 + 4) + data.pathBytes.Length;
                }
                bw.Write(BitConverter.GetBytes(sumOffset));
                int nowOffset = sumOffset;
                foreach (WebFile.WebData data in this.webFile.dataList)
                {
                    // Each entry is looked up in temp by the file-name part of its stored path.
                    FileInfo tempFile = new FileInfo(this.tempDir + CONST.DS + Path.GetFileName(data.path));
                    // Lengths come from the temp files, so entries that grew or shrank when
                    // rewritten get correct offsets: a first entry of 100 bytes at offset 74 puts
                    // the second at 174.
                    bw.Write(BitConverter.GetBytes(nowOffset));
                    bw.Write(BitConverter.GetBytes((int)tempFile.Length));
                    bw.Write(BitConverter.GetBytes(data.pathBytes.Length));
                    nowOffset += (int)tempFile.Length;
                    bw.Write(data.pathBytes);
                }
                foreach (WebFile.WebData data in this.webFile.dataList)
                {
                    using (BinaryReader br = new BinaryReader(new FileStream(this.tempDir + CONST.DS + Path.GetFileName(data.path), FileMode.Open)))
                    {
                        byte[] bytes = br.ReadBytes((int)br.BaseStream.Length);
                        bw.Write(bytes);
                    }
                }
            }

            this.outPath = outPath;
        }

        /// <summary>
        /// Applies slimConf and fbDel to the resources entry via FirstBundleText and to the u3d
        /// data entry via AssetBundleText.
        /// </summary>
        private void slimText()
        {
            if (!unpacked)
            {
                throw new WXException("The FirstBundle is not unpack yet! Can not do splitText.");
            }

            // resources-
            string resourcesPath = tempDir + CONST.DS + CONST.default_resources_name;
            string resourcesPathBak = resourcesPath + ".wxbak";
            FirstBundleText textSplit = new FirstBundleText(resourcesPath, this.classDataPath);
            textSplit.slim(slimConf, fbDel, resourcesPathBak);
            // The original is deleted before the move because File.Move fails when the target
            // already exists.
            File.Delete(resourcesPath);
            File.Move(resourcesPathBak, resourcesPath);

            // file-u3d
            string u3dDataPath = tempDir + CONST.DS + CONST.u3d_data_name;
            string u3dDataPathBak = u3dDataPath + ".wxbak";
            AssetBundleText textSplit2 = new AssetBundleText(u3dDataPath, this.classDataPath);
            textSplit2.slim(slimConf, fbDel, u3dDataPathBak);
            File.Delete(u3dDataPath);
            File.Move(u3dDataPathBak, u3dDataPath);
        }
        /// <summary>
        /// assetsOutDir, colorSpace, ignore and all are forwarded to both exporters, and each
        /// rewritten file is swapped in the same way as in slimText. Texture infos from both
        /// entries are appended to texturesInfo, resources first.
        /// </summary>
        public void splitText(string assetsOutDir, string colorSpace, IgnoreHandler ignore = null, bool all = false)
        {
            if (!unpacked)
            {
                throw new WXException("The FirstBundle is not unpack yet! Can not do splitText.");
            }

            // resources-
            string resourcesPath = tempDir + CONST.DS + CONST.default_resources_name;
            string resourcesPathBak = resourcesPath + ".wxbak";
            FirstBundleText textSplit = new FirstBundleText(resourcesPath, this.classDataPath);
            textSplit.export(assetsOutDir, resourcesPathBak, colorSpace, ignore, all);
            File.Delete(resourcesPath);
            File.Move(resourcesPathBak, resourcesPath);
            foreach (JSON_DealsFileTextureInfo info in textSplit.getTextureInfos())
            {
                this.texturesInfo.Add(info);
            }

            // file-u3d
            string u3dDataPath = tempDir + CONST.DS + CONST.u3d_data_name;
            string u3dDataPathBak = u3dDataPath + ".wxbak";
            AssetBundleText textSplit2 = new AssetBundleText(u3dDataPath, this.classDataPath);
            textSplit2.export(assetsOutDir, u3dDataPathBak, colorSpace, ignore, all);
            File.Delete(u3dDataPath);
            File.Move(u3dDataPathBak, u3dDataPath);
            foreach (JSON_DealsFileTextureInfo info in textSplit2.getTextureInfos())
            {
                this.texturesInfo.Add(info);
            }
        }
        /// <summary>
        /// The name must end with ".webgl.data.unityweb.bin.txt" (case-sensitive regex) before the
        /// file is opened at all, and then FileReader must detect a WebFile. The reader is disposed
        /// on both outcomes.
        /// </summary>
        public static bool IsFirstBundle(string path)
        {
            if (!Regex.Match(path, @"\.webgl\.data\.unityweb\.bin\.txt$").Success)
            {
                return false;
            }

            FileReader reader = new FileReader(path);

            if (reader.FileType != FileType.WebFile)
            {
                reader.Dispose();
                return false;
            }

            reader.Dispose();
            return true;
        }
    }
}
