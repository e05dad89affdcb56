/*
 * Prunes a directory on a random subset of calls: when the gate passes and the directory exists,
 * every file created more than three days ago is deleted, and Utils.DeleteEmptyDir is then applied
 * to the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WXTextureTools.Application.Options;
using WXTextureTools.Application.utils;
using wxlog;

namespace WXTextureTools.Application.DataClean
{
    class DataClear
    {
        public static void DeleteOldFiles(string dir) {
            DateTime now = System.DateTime.Now;
            Random r = new Random((int)now.Ticks);
            // NextDouble lies in [0,1), so values above 0.5 skip the cleanup, roughly one call in
            // two.
            if (r.NextDouble() > 0.5) {
                return;
            }
            if (!Directory.Exists(dir)) {
                return;
            }
            List<string> fileList = Utils.ScanDirFiles(dir);
            now = System.DateTime.Now;
            DateTime date = now.AddDays(-3);
            foreach (string file in fileList)
            {
                if (File.Exists(file))
                {
                    FileInfo file_info = new FileInfo(file);
                    if (file_info.CreationTime < date)
                    {
                        File.Delete(file);
                    }
                }
            }
            Utils.DeleteEmptyDir(dir);
        }
    }
}
