/*
 * Gives a test a uniquely named folder under the system temp path and can make it the current
 * directory. Dispose restores the previous current directory first and then deletes the folder
 * recursively.
 */
using System;
using System.IO;
using Xunit;

// 多个测试会修改当前目录与静态路径，顺序执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tools.CQ.LI.Tests
{
    /// <summary>
    /// 测试专用临时目录，可选地作为当前目录，释放时删除
    /// </summary>
    internal sealed class TempDirectory : IDisposable
    {
        private readonly string _previousDirectory;

        public TempDirectory(bool makeCurrent = false)
        {
            // The "N" format gives 32 hex digits without hyphens, so concurrent or leftover
            // folders do not collide.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cqli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            if (makeCurrent)
            {
                _previousDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = Path;
            }
        }

        public string Path { get; }

        public void Dispose()
        {
            // _previousDirectory is null unless makeCurrent was true, so the current directory is
            // restored only when it was changed.
            if (_previousDirectory != null)
                Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Path, true);
        }
    }
}
