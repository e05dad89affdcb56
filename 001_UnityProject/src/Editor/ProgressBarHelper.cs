/*
 * Turns build stages into editor progress-bar updates and hands them to Unity's main thread.
 * ProgressBarHelper maps each stage to a fixed percentage and description, then asks
 * ProgressBarUtil to show or clear the bar. ProgressBarUtil only queues these calls, and the queue
 * is drained on each EditorApplication.update once Initialize has hooked it. Calls made from
 * process-output threads therefore never touch the editor API directly.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace QGMiniGameCore
{
    public class ProgressBarHelper
    {
        string progressTitle = "开始构建";
        string progressDesc = "构建...";
        float maxProgress = 100f;
        float progress = 0;

        /// <summary>
        /// Shows progress / maxProgress as a fraction from 0 to 1, so 50 / 100 gives 0.5. Passing
        /// false clears the bar instead of drawing the stored value.
        /// </summary>
        public void UpdataProgressBarInfo(bool isRunning)
        {
            if (isRunning) {
                ProgressBarUtil.UpdateProgress(progressTitle, progressDesc, progress / maxProgress);
                return;
            }
            ProgressBarUtil.ClearProgress();
        }

        public void UpdateProgressBar(ProgressInfo progressInfo)
        {
            // Stages map to start 10, prepare 20, install 50, and build or server 70. Both end
            // stages store 100 but clear the bar, and any other value is ignored.
            switch (progressInfo)
            {
                case ProgressInfo.start:
                    UpdateProgress(10, "构建...start");
                    UpdataProgressBarInfo(true);
                    break;
                case ProgressInfo.prepare:
                    UpdateProgress(20, "构建...prepare");
                    UpdataProgressBarInfo(true);
                    break;
                case ProgressInfo.install:
                    UpdateProgress(50, "构建...install");
                    UpdataProgressBarInfo(true);
                    break;
                case ProgressInfo.build:
                    UpdateProgress(70, "构建...build");
                    UpdataProgressBarInfo(true);
                    break;
                case ProgressInfo.RunBuildEnd:
                    UpdateProgress(100, "构建rpk...end");
                    UpdataProgressBarInfo(false);
                    break;
                case ProgressInfo.server:
                    UpdateProgress(70, "构建...server");
                    UpdataProgressBarInfo(true);
                    break;
                case ProgressInfo.RunServerEnd:
                    UpdateProgress(100, "运行...end");
                    UpdataProgressBarInfo(false);
                    break;
                default:
                    break;
            }
        }

        private void UpdateProgress(float progress, string progressDesc)
        {
            this.progress = progress;
            this.progressDesc = progressDesc;
        }
    }

    public static class ProgressBarUtil
    {
        /// <summary>
        /// Filled from any thread and drained only by OnEditorUpdate. Until Initialize has run,
        /// queued actions pile up and never execute.
        /// </summary>
        private static Queue<Action> actionQueue = new Queue<Action>();
        private static bool isInitialized = false;

        /// <summary>
        /// Subscribes only once, so repeated calls never add a second update handler.
        /// </summary>
        public static void Initialize()
        {
            if (!isInitialized)
            {
                UnityEditor.EditorApplication.update += OnEditorUpdate;
                isInitialized = true;
            }
        }

        public static void UpdateProgress(string title, string info, float progress)
        {
            QueueMainThreadAction(() =>
            {
                QGLog.Log("DisplayProgressBar " + title + " " + info + " " + progress.ToString());
                UnityEditor.EditorUtility.DisplayProgressBar(title, info, progress);
            });
        }

        public static void ClearProgress()
        {
            QueueMainThreadAction(() =>
            {
                UnityEditor.EditorUtility.ClearProgressBar();
            });
        }

        public static void UpdateIU(Action action)
        {
            QueueMainThreadAction(() =>
            {
                action();
            });
        }

        public static void QueueMainThreadAction(Action action)
        {
            lock (actionQueue)
            {
                actionQueue.Enqueue(action);
            }
        }

        private static void OnEditorUpdate()
        {
            // The lock is held while actions run, so other threads block on enqueue until the
            // drain ends. An action that enqueues on this same thread re-enters the lock, and its
            // item runs in this same loop.
            lock (actionQueue)
            {
                while (actionQueue.Count > 0)
                {
                    var action = actionQueue.Dequeue();
                    action();
                }
            }
        }
    }

}
