using System.Text;
using System.Threading.Channels;
using Renci.SshNet;

namespace NetMon.Infrastructure.Ssh;

/// <summary>
/// Moves everything a shell channel produces into a channel of text chunks, in arrival order.
/// </summary>
internal static class ShellReader
{
    /// <summary>
    /// ShellStream offers only a blocking Read, so a background thread does the reading; it ends
    /// when Read reports the end of the channel (the remote shell exited) or the stream is
    /// disposed, and then completes the channel. A broken connection completes it with the error.
    /// UTF-8 is decoded across reads, so a character split between two packets stays whole.
    /// </summary>
    public static Channel<string> Start(ShellStream stream)
    {
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleWriter = true });
        var thread = new Thread(() =>
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[16 * 1024];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            try
            {
                int read;
                while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    var count = decoder.GetChars(bytes, 0, read, chars, 0, flush: false);
                    if (count > 0) channel.Writer.TryWrite(new string(chars, 0, count));
                }
                channel.Writer.TryComplete();
            }
            catch (ObjectDisposedException)
            {
                channel.Writer.TryComplete();
            }
            catch (Exception e)
            {
                channel.Writer.TryComplete(e);
            }
        })
        {
            IsBackground = true,
            Name = "ssh-shell-reader",
        };
        thread.Start();
        return channel;
    }
}
