using UnityEngine;
using ZXing;
using ZXing.Common;
using System.Threading.Tasks;
using ZXing.QrCode.Internal;
using System;

namespace QGMiniGameCore
{
    public class QrCodeHelper
    {
        /// <summary>
        /// Progress flag: -1 means idle, 0 means generation is running, 1 means finished; it stays
        /// 1 until ResetStatus is called.
        /// </summary>
        int status = -1;

        void UpdateStatus(int status)
        {
            this.status = status;
        }

        public void ResetStatus()
        {
            UpdateStatus(-1);
        }

        public bool IsNotRuning()
        {
            return status == -1;
        }

        public bool IsRuningEnd() {
            return status == 1;
        }
	
        private Color32[] textureColors;

        /// <summary>
        /// Null until the first GenerateQRImageAsync run has completed.
        /// </summary>
        public Color32[] GetTextureColors() {
            return textureColors;
        }

        /// <summary>
        /// Marks the run as busy, builds the pixels on a thread-pool task, stores them, then sets
        /// the finished state before handing action to ProgressBarUtil, so the callback sees the
        /// colors already stored.
        /// </summary>
        public async Task GenerateQRImageAsync(string content, int width, int height, Action action)
        {
            UpdateStatus(0);
            await Task.Run(() => {
                textureColors = GenerateQRImage(content, width, height);
            });
            UpdateStatus(1);
            ProgressBarUtil.Initialize();
            ProgressBarUtil.QueueMainThreadAction(action);
        }

        public Color32[] GenerateQRImage(string content, int width, int height)
	    {
            BarcodeWriter writer = new BarcodeWriter();
           
            // 创建编码选项
            EncodingOptions options = new EncodingOptions
            {
                Width = width,
                Height = height,
                Margin = 1 // 二维码边缘留白
            };
            // 二维码中内容编码格式
            options.Hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = options;
            // 生成二维码图像
            return writer.Write(content);
	    }
    }
}
