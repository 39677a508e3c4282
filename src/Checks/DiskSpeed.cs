using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MiteTec.Agent.Checks;

// How fast the disk really moves data.
//
// The ordinary tools that test a disk lie, because the system keeps a copy of what it has recently read
// and hands that back instead of asking the disk again. A trustworthy test first bypasses that copy and
// then writes far more data than any such copy could hold. One problem: a pass can only bypass it by
// reading and writing a whole number of blocks, with each block starting at a fixed boundary — so these
// blocks are laid out carefully below.
//
// It only creates and then removes its own temporary file, which is also why it measures the drive the
// temporary folder lives on — the drive that is actually in use — rather than simply the first drive the
// system happens to list.
public static class DiskSpeed {
    /// <summary>
    /// Every large transfer is this size, a whole multiple of Alignment, so each unbuffered write
    /// and read covers whole sectors.
    /// </summary>
    const int BlockBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The size of one random read and the unit its positions are counted in; also a multiple of
    /// Alignment.
    /// </summary>
    const int SmallBlockBytes = 4096;

    const int Alignment = 4096;

    // The write is the slow part anyway, so this is the ceiling.
    const long LargestTestMb = 512;

    const FileOptions NoBuffering = (FileOptions)0x2000_0000;

    // The macOS equivalent of the flag above — macOS controls the copy through a call made on the open
    // file rather than a flag passed when opening it.
    const int MacNoCache = 48;

    [DllImport("libc", SetLastError = true)]
    static extern int fcntl(nint handle, int command, int value);

    // Linux has neither: the nearest is advice on the open file to drop the copy it holds of it, so
    // each pass starts from the drive rather than from what the pass before left behind.
    const int LinuxDropCache = 4;   // POSIX_FADV_DONTNEED

    [DllImport("libc", SetLastError = true)]
    static extern int posix_fadvise(nint handle, long offset, long length, int advice);

    // The result of measuring, or nothing when there is not enough room to run it.
    //
    // It runs inside `disks` in the background, so the result is put on the first drive rather than
    // contributed alone.
    public static void AddTo(CheckResult result) {
        // Only the temporary folder's drive is measured, with no way to cancel; a null result
        // leaves the data and summary untouched.
        var measured = Measure(Path.GetTempPath(), CancellationToken.None);
        if (measured == null) return;

        result.Data["disk_write_speed"] = $"{measured.WriteMbs:N0} MB/s";
        result.Data["disk_read_speed"] = $"{measured.ReadMbs:N0} MB/s";
        result.Data["disk_random_iops"] = $"{measured.RandomReadIops:N0} IOPS";
        result.Data["disk_speed_class"] = SpeedClass(measured.ReadMbs);

        result.Summary += $" · {measured.ReadMbs:N0} MB/s";

        // The same floor the phone diagnostics use, so the two say the same thing. Not a hard failure:
        // an old spinning drive is exactly the machine someone may be reusing deliberately, and it is
        // the speed that tells you.
        if (measured.ReadMbs > 0 && measured.ReadMbs < 60 && result.Status == "passed") {
            result.Status = "warning";
        }
    }

    // A word for how fast, because "183 MB/s" alone does not say whether that is good for the machine it
    // is on — an old spinning drive is hopeless where a phone would be thrilled.
    static string SpeedClass(long readMbs) =>
        readMbs >= 2500 ? "nvme_fast"
        : readMbs >= 1000 ? "nvme"
        : readMbs >= 350 ? "sata_ssd"
        : readMbs >= 60 ? "hdd"
        : "slow";

    // The numbers, or nothing when there is not enough room to run it.
    public static DiskSpeedResult? Measure(string folder, CancellationToken cancel) {
        var file = Path.Combine(folder, "mitetec_speed_" + Guid.NewGuid().ToString("N") + ".bin");
        try {
            // GetFullPath first, so a relative folder still gives DriveInfo a root.
            var freeMb = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace / 1024 / 1024;
            // At most a tenth of the free space, capped at 512 MB: 2,000 MB free gives 200 MB, and
            // under 640 MB free falls below 64 MB and is skipped.
            var testMb = Math.Min(LargestTestMb, freeMb / 10);
            if (testMb < 64) return null;

            // A buffer the size of a block, with its start moved forward just far enough that it begins
            // on a sector boundary — the bypass refuses a buffer that starts anywhere else. GC.AllocateArray
            // with pinning keeps the buffer where it was put rather than letting the runtime move it, which
            // would throw that careful placement away.
            var memory = GC.AllocateArray<byte>(BlockBytes + Alignment, pinned: true);
            var offset = AlignedOffset(memory);
            Random.Shared.NextBytes(memory);
            // Whole blocks only: 200 MB gives 50 blocks of 4 MB.
            var blocks = (int)(testMb * 1024 * 1024 / BlockBytes);

            // The order matters: both read passes need the file the write produced, and random
            // positions are picked inside those blocks.
            var write = Write(file, memory, offset, blocks, cancel);
            var read = Read(file, memory, offset, blocks, cancel);
            var random = RandomRead(file, memory, offset, blocks, cancel);

            return new DiskSpeedResult(write, read, random);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException) {
            return null;
        } finally {
            // Runs on failure and cancellation too, so the temporary file is not left behind; a
            // delete that fails is ignored so it cannot replace the result.
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // How many bytes the buffer's start needs moving forward so that it sits on a sector boundary. The
    // offset of the buffer's first element within a pinned array is not always zero — the array's own
    // header takes up some space ahead of it, and how much depends on the machine and the runtime — so the
    // few extra bytes have to be found rather than assumed.
    static int AlignedOffset(byte[] memory) {
        var start = Marshal.UnsafeAddrOfPinnedArrayElement(memory, 0).ToInt64();
        // A start 16 bytes past a boundary gives an offset of 4080. The allocation's extra
        // Alignment bytes keep offset plus BlockBytes inside the array.
        var misalignment = start % Alignment;
        return misalignment == 0 ? 0 : (int)(Alignment - misalignment);
    }

    static FileStream Open(string file, FileMode mode, FileAccess access, FileOptions extra) {
        var options = extra;
        if (OperatingSystem.IsWindows()) options |= NoBuffering;
        // bufferSize 1 turns off FileStream's own buffering, so each call reaches the system with
        // the aligned buffer as given (0 would too on .NET, but .NET Framework refuses it).
        var stream = new FileStream(file, mode, access, FileShare.None, bufferSize: 1, options);
        if (OperatingSystem.IsMacOS()) fcntl(stream.SafeFileHandle.DangerousGetHandle(), MacNoCache, 1);
        if (OperatingSystem.IsLinux()) posix_fadvise(stream.SafeFileHandle.DangerousGetHandle(), 0, 0, LinuxDropCache);
        return stream;
    }

    static long Write(string file, byte[] memory, int offset, int blocks, CancellationToken cancel) {
        var clock = Stopwatch.StartNew();
        using (var stream = Open(file, FileMode.Create, FileAccess.Write, FileOptions.WriteThrough)) {
            for (var i = 0; i < blocks; i++) {
                cancel.ThrowIfCancellationRequested();
                stream.Write(memory, offset, BlockBytes);
            }
            // Flushed to the disk before the clock is read, so the timing includes data the drive
            // was still holding.
            stream.Flush(flushToDisk: true);
        }
        return Speed(blocks, clock.Elapsed.TotalSeconds);
    }

    static long Read(string file, byte[] memory, int offset, int blocks, CancellationToken cancel) {
        var clock = Stopwatch.StartNew();
        using (var stream = Open(file, FileMode.Open, FileAccess.Read, FileOptions.SequentialScan)) {
            for (var i = 0; i < blocks; i++) {
                cancel.ThrowIfCancellationRequested();
                if (stream.Read(memory, offset, BlockBytes) == 0) break;
            }
        }
        return Speed(blocks, clock.Elapsed.TotalSeconds);
    }

    // Small scattered reads for a few seconds — the access pattern an operating system produces, and the
    // one that a spinning drive is worst at and a solid disk is indifferent to, which is the whole point
    // of comparing them.
    static long RandomRead(string file, byte[] memory, int offset, int blocks, CancellationToken cancel) {
        var totalSectors = blocks * (long)BlockBytes / SmallBlockBytes;
        var reads = 0L;
        var clock = Stopwatch.StartNew();
        using (var stream = Open(file, FileMode.Open, FileAccess.Read, FileOptions.RandomAccess)) {
            while (clock.Elapsed < TimeSpan.FromSeconds(3)) {
                cancel.ThrowIfCancellationRequested();
                // Positions are whole multiples of SmallBlockBytes, so each read stays
                // sector-aligned and inside the written file.
                stream.Position = Random.Shared.NextInt64(totalSectors) * SmallBlockBytes;
                stream.Read(memory, offset, SmallBlockBytes);
                reads++;
            }
        }
        // Reads per second over roughly three seconds.
        return (long)(reads / clock.Elapsed.TotalSeconds);
    }

    static long Speed(int blocks, double seconds) =>
        seconds <= 0 ? 0 : (long)(blocks * (double)BlockBytes / 1024 / 1024 / seconds);
}
