using RemoteDesktop.Windows.Clipboard;

namespace RemoteDesktop.Tests.Windows;

/// <summary>The pieces behind pasting the peer's files: the shell's descriptor blob and the byte buffer.</summary>
public sealed class ClipboardFileTests
{
    [Fact]
    public void Descriptor_holds_count_sizes_and_terminated_names()
    {
        var blob = FileGroupDescriptor.Build([new("a.txt", 5L << 30), new(new string('x', 300), 7)]);

        Assert.Equal(4 + 2 * FileGroupDescriptor.DescriptorSize, blob.Length);
        Assert.Equal(2u, BitConverter.ToUInt32(blob, 0));
        Assert.Equal(FileGroupDescriptor.FD_FILESIZE, BitConverter.ToUInt32(blob, 4));
        Assert.Equal(1u, BitConverter.ToUInt32(blob, 4 + 64));                 // 5 GiB: high word
        Assert.Equal(0x40000000u, BitConverter.ToUInt32(blob, 4 + 68));        // low word
        Assert.Equal("a.txt", System.Text.Encoding.Unicode.GetString(blob, 4 + 72, 10));

        // A long name is cut to 259 characters, leaving the last two bytes as the terminator.
        var second = 4 + FileGroupDescriptor.DescriptorSize;
        var name = System.Text.Encoding.Unicode.GetString(blob, second + 72, 520).TrimEnd('\0');
        Assert.Equal(259, name.Length);
        Assert.Equal(7u, BitConverter.ToUInt32(blob, second + 68));
    }

    [Fact]
    public void Buffer_reads_across_chunks_waits_for_data_and_ends_on_complete_or_cancel()
    {
        var buffer = new RemoteFileBuffer(5);
        buffer.Push([1, 2]);
        buffer.Push([]);
        buffer.Push([3, 4, 5]);
        var target = new byte[4];
        Assert.Equal(4, buffer.Read(target));
        Assert.Equal([1, 2, 3, 4], target);

        // A reader blocks until the next chunk, then gets the rest; after Complete it reads 0.
        var read = Task.Run(() => buffer.Read(new byte[8]));
        Assert.Equal(1, read.Result);
        var last = Task.Run(() => buffer.Read(new byte[8]));
        Thread.Sleep(50);
        Assert.False(last.IsCompleted);
        buffer.Push([6]);
        Assert.Equal(1, last.Result);
        buffer.Complete();
        buffer.Push([7]);                                                        // ignored after Complete
        Assert.Equal(0, buffer.Read(target));

        // Cancel wakes a blocked reader and drops pending data.
        var cancelled = new RemoteFileBuffer(10);
        var blocked = Task.Run(() => cancelled.Read(new byte[8]));
        Thread.Sleep(50);
        cancelled.Cancel();
        Assert.Equal(0, blocked.Result);
        Assert.True(cancelled.Cancelled);
    }
}
