/*
 * Shared types: the progress callback and its steps, orientation and wasm sub-package enums, and
 * an adapter for player setup, WebGL builds and zipping.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

namespace QGMiniGameCore
{
    /// <summary>
    /// At RunBuildEnd, path holds the package file; at RunServerEnd, it holds the server URL.
    /// </summary>
    public delegate void CommandCallback(ProgressInfo step, string path);

    public enum ProgressInfo {
        start=0,
        prepare=1,
        install=2,
        build=3,
        RunBuildEnd=4,
        server=5,
        RunServerEnd=6
    }

    internal enum Orientation {
        Portrait=0,
        Landscape=1
    }

    internal enum SubWasmPkgType {
        NONE=0,
        CDN=1,
        VIVO=2
    }


    public interface IUnityCompatible
    {
        bool SetPlayer(bool useWebgl2);
        bool BuildWebGL(string srcPath, QGGameConfig qgConfig);

        void OnZipFile(string path, Dictionary<string, string> fileMap);
    }
}
