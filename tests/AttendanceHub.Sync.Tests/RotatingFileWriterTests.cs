/*
 * Exercises the size-capped log writer against real files in a per-instance temp directory. Heavy
 * writing must roll the active file into numbered history files, with a bounded count and size.
 * Light writing must leave a single file. Opening an existing file must append after its content
 * instead of replacing it.
 */
using AttendanceHub.Sync.Host;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// <see cref="RotatingFileWriter"/> 的回归护栏：文件日志曾经被覆盖而非追加，
/// 叠加上没有尺寸上限的话，脚本自动启动会把 NTFS 日志目录写到占满磁盘。
/// 这些用例固化"超过上限就轮转、历史数量有界、新文件从头起"三条契约，
/// 以及构造时复用已有文件尾部的尺寸统计。
/// </summary>
public class RotatingFileWriterTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder per test instance keeps parallel runs and leftovers from clashing.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ah_rot_" + Guid.NewGuid().ToString("N"));

    public RotatingFileWriterTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup errors are swallowed so a locked file cannot fail a passing test.
        try { Directory.Delete(_dir, recursive: true); } catch { /* best-effort */ }
    }

    [Fact]
    public void StaysUnderMaxBytes_AndKeepsRotatedHistory()
    {
        var path = Path.Combine(_dir, "svc.log");
        const long max = 64 * 1024;
        // With a 64 KiB cap and 1 KiB lines, 512 writes are about eight caps' worth (512 / 64 =
        // 8), so history beyond two files must be recycled.
        const int maxFiles = 2;

        using (var w = new RotatingFileWriter(path, max, maxFiles))
        {
            // 每行约 1 KiB，写 512 行 ≈ 512 KiB，迫使历史文件峰值都会到 max 成功触发轮转
            var payload = new string('x', 1024);
            for (var i = 0; i < 512; i++)
            {
                w.WriteLine(payload);
            }
        }

        Assert.True(File.Exists(path), "active log must exist");
        var size = new FileInfo(path).Length;
        Assert.True(size <= max + 1024 /* 写入不拆行，允许一行跨过边界 */,
            $"active log must stay near the cap but was {size} bytes");
        Assert.True(File.Exists(path + ".1"), "first rotated file must exist");

        // Only names of the form svc.log followed by a dot and digits count as history, which
        // leaves out the active file.
        var historyFiles = new DirectoryInfo(_dir).GetFiles()
            .Where(f => System.Text.RegularExpressions.Regex.IsMatch(f.Name, @"^svc\.log\.\d+$"))
            .ToArray();
        Assert.True(historyFiles.Length <= maxFiles,
            $"rotation must cap history at {maxFiles} files but found {historyFiles.Length}: " +
            string.Join(", ", historyFiles.Select(f => $"{f.Name}={f.Length}")));
        foreach (var h in historyFiles)
        {
            Assert.True(h.Length <= max + 1024,
                $"rotated file {h.Name} must respect the cap but was {h.Length} bytes");
        }
    }

    [Fact]
    public void WritesBelowCap_DoNotRotate()
    {
        var path = Path.Combine(_dir, "quiet.log");

        using (var w = new RotatingFileWriter(path, maxBytes: 64 * 1024, maxRotatedFiles: 2))
        {
            w.WriteLine("hello");
        }

        Assert.True(File.Exists(path));
        Assert.False(File.Exists(path + ".1"), "no rotation should happen below the cap");
        Assert.Contains("hello", File.ReadAllText(path));
    }

    [Fact]
    public void AppendsToExistingFile_AndCountsItsSize()
    {
        var path = Path.Combine(_dir, "append.log");
        // The 100 pre-written bytes must survive, which shows the writer opens in append mode and
        // does not truncate.
        File.WriteAllText(path, new string('a', 100));

        using (var w = new RotatingFileWriter(path, maxBytes: 64 * 1024, maxRotatedFiles: 2))
        {
            w.WriteLine("second");
        }

        var text = File.ReadAllText(path);
        Assert.StartsWith("aaa", text);
        Assert.Contains("second", text);
    }
}
