/*
 * Command-line example that picks an adapter service from the first argument and turns every
 * argument after the bitrate into a channel-tagged frame. It prints the usage line and returns 1
 * if the adapter, the bitrate or any frame is invalid. Otherwise it routes the four callbacks to
 * the console, opens both channels at the same bitrate, sends the frames in order and closes. Any
 * exception prints its message and returns 1.
 */
using System.Globalization;
using CanLink;
using CanLink.Service;

// Example: opens a CanLink service, sends the given frames and prints what the read and send
// events deliver. Usage: <gcan|pcan|tcan> <bitrate> <frame>..., a frame being [2:]ID#HEXDATA.
const string Usage = "usage: <gcan|pcan|tcan> <bitrate> [2:]ID#HEXDATA ...";

CanConnectInterface? service = args.Length > 0 ? args[0] switch
{
    "gcan" => new GCanService(),
    "pcan" => new PCanService(),
    "tcan" => new TCanService(),
    _ => null,
} : null;
// Frames are parsed before the check so that one malformed frame becomes a null entry, and that
// null rejects the whole run.
var frames = args.Skip(2).Select(ParseFrame).ToList();
if (service == null || args.Length < 2 || !int.TryParse(args[1], out var bitrate) || frames.Contains(null))
{
    Console.WriteLine(Usage);
    return 1;
}

Console.WriteLine($"baud rates: {string.Join(" ", service.Baudrate.GetBaudrateStringList())}");
int readCount = 0;
void Print(string what, int channel, CanMessage msg) =>
    Console.WriteLine($"{what} {channel} {msg.ID:X}#{msg.DataMessage} {(msg.IsExtended ? "extended" : "standard")}");
service.ReadCanDataFirstEvent = list => list.ForEach(msg => { Print("read", 1, msg); Interlocked.Increment(ref readCount); });
service.ReadCanDataSecondEvent = list => list.ForEach(msg => { Print("read", 2, msg); Interlocked.Increment(ref readCount); });
service.SendCanDataFirstEvent = msg => Print("sent", 1, msg);
service.SendCanDataSecondEvent = msg => Print("sent", 2, msg);

try
{
    await service.OpenConnectAsync(new CanUniversalConfig { CanFirstBaudrate = bitrate, CanSecondBaudrate = bitrate });
    foreach (var (second, msg) in frames.Select(frame => frame!.Value))
    {
        await (second ? service.SendCanMsgSecondAsync(msg) : service.SendCanMsgFirstAsync(msg));
    }
    // SpinUntil gives up after 2000 ms and its result is ignored, so a run with fewer read frames
    // than sent frames still closes and exits with 0.
    SpinWait.SpinUntil(() => Volatile.Read(ref readCount) >= frames.Count, 2000);
    await service.CloseConnectAsync();
    Console.WriteLine("closed");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}

// Parses [2:]ID#HEXDATA; an ID above 0x7FF is sent extended. Null when the text is malformed.
static (bool Second, CanMessage Msg)? ParseFrame(string text)
{
    bool second = text.StartsWith("2:");
    var parts = (second ? text[2..] : text).Split('#');
    // For example "2:18FF50E5#0102" gives the second channel, ID 0x18FF50E5 and 2 bytes, and
    // "123#" passes with 0 bytes. More than 16 hex digits (8 bytes) or an odd digit count returns
    // null.
    if (parts.Length != 2 || !uint.TryParse(parts[0], NumberStyles.HexNumber, null, out var id) || id > 0x1FFFFFFF
        || parts[1].Length > 16 || parts[1].Length % 2 != 0 || !parts[1].All(Uri.IsHexDigit))
    {
        return null;
    }
    var data = Convert.FromHexString(parts[1]);
    return (second, CanMessage.Create(id, data, (byte)data.Length, id > 0x7FF));
}
