/*
 * Integration tests that drive each service through open, send, receive and close. The callbacks
 * record into locked lists or Interlocked counters, because the test reads them while the service
 * may still be delivering. WaitUntil polls for up to five seconds and then asserts, so a slow
 * delivery fails with an assert instead of hanging. The cases cover round-trips on both channels,
 * a throwing callback, a reopen right after close, disposing under a context that never runs
 * posted work, and sending before open or starting a second read loop.
 */
using CanLink.Service;
using Xunit;

namespace CanLink.Tests
{
    /// <summary>
    /// Runs the services on the stand-in drivers of stubs/, which send every frame back on the
    /// channel it was sent on.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Any name other than "gcan" or "pcan" gives the TCan service.
        /// </summary>
        private static CanConnectInterface CreateService(string adapter) => adapter switch
        {
            "gcan" => new GCanService(),
            "pcan" => new PCanService(),
            _ => new TCanService(),
        };

        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Polls every 20 ms. The condition is checked once more after the loop, so a success
            // on the last poll still passes.
            while (!condition() && DateTime.UtcNow < deadline) { await Task.Delay(20); }
            Assert.True(condition());
        }

        [Theory]
        [InlineData("gcan")]
        [InlineData("pcan")]
        [InlineData("tcan")]
        public async Task OpenSendReceiveAndClose(string adapter)
        {
            var service = CreateService(adapter);
            var received = new List<CanMessage>();
            var sent = new List<CanMessage>();
            // The list is locked because WaitUntil and the asserts read it from the test while the
            // read callback may be adding to it.
            service.ReadCanDataFirstEvent = list => { lock (received) { received.AddRange(list); } };
            service.SendCanDataFirstEvent = msg => { lock (sent) { sent.Add(msg); } };

            await service.OpenConnectAsync(new CanUniversalConfig { CanFirstBaudrate = 500000, CanSecondBaudrate = 500000 });
            Assert.True(service.IsCanConnect);
            // 0x7FF is the largest standard ID, and 0x18FF50E5 needs 29 bits. Together the two
            // frames cover both frame types and both a short and a full 8-byte payload.
            await service.SendCanMsgFirstAsync(CanMessage.Create(0x7FF, new byte[] { 0x01, 0x02 }, 2));
            await service.SendCanMsgFirstAsync(CanMessage.Create(0x18FF50E5, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8, true));
            await WaitUntil(() => { lock (received) { return received.Count >= 2; } });
            // No second-channel send handler is set, so this zero-byte frame only checks that the
            // send completes; it is not counted in sent.
            await service.SendCanMsgSecondAsync(CanMessage.Create(0x100, new byte[0], 0));
            await service.CloseConnectAsync();

            // Only the two first-channel sends reach SendCanDataFirstEvent.
            Assert.Equal(2, sent.Count);
            // Frames are expected in send order, with ID, hex text, length and extended flag all
            // preserved.
            Assert.Equal((0x7FFu, "0102", (byte)2, false), (received[0].ID, received[0].DataMessage, received[0].DataLen, received[0].IsExtended));
            Assert.Equal((0x18FF50E5u, "0102030405060708", (byte)8, true), (received[1].ID, received[1].DataMessage, received[1].DataLen, received[1].IsExtended));
            Assert.False(service.IsCanConnect);
        }

        [Fact]
        public async Task GCanSecondChannelArrivesThroughSecondEvent()
        {
            var service = new GCanService();
            var received = new List<CanMessage>();
            service.ReadCanDataSecondEvent = list => { lock (received) { received.AddRange(list); } };

            // Uses the default config, so this test depends on CanUniversalConfig's default
            // bitrates.
            await service.OpenConnectAsync(new CanUniversalConfig());
            await service.SendCanMsgSecondAsync(CanMessage.Create(0x321, new byte[] { 0xAA }, 1));
            await WaitUntil(() => { lock (received) { return received.Count >= 1; } });
            await service.CloseConnectAsync();

            Assert.Equal("AA", received[0].DataMessage);
        }

        [Fact]
        public async Task GCanHandlerExceptionDoesNotCrashTheProcess()
        {
            var service = new GCanService();
            var calls = 0;
            // The handler throws on every call. The test passes only if the process keeps running
            // after the first call and the connection still closes.
            service.ReadCanDataFirstEvent = list => { Interlocked.Increment(ref calls); throw new InvalidOperationException(); };

            await service.OpenConnectAsync(new CanUniversalConfig());
            await service.SendCanMsgFirstAsync(CanMessage.Create(0x100, new byte[0], 0));
            await WaitUntil(() => calls == 1);
            await service.CloseConnectAsync();
        }

        [Theory]
        [InlineData("gcan")]
        [InlineData("tcan")]
        public async Task ReopenRightAfterCloseKeepsOneReadLoop(string adapter)
        {
            var service = CreateService(adapter);
            int inHandler = 0, received = 0;
            var overlapped = false;
            using var release = new ManualResetEventSlim();
            service.ReadCanDataFirstEvent = list =>
            {
                // overlapped is set whenever the handler is entered while another call is still
                // inside it, which is what two concurrent read loops would cause.
                overlapped |= Interlocked.Increment(ref inHandler) > 1;
                // Blocks the delivering call until release is set, or for up to 5 s, so the
                // handler stays busy.
                release.Wait(5000);
                Interlocked.Add(ref received, list.Count);
                Interlocked.Decrement(ref inHandler);
            };

            await service.OpenConnectAsync(new CanUniversalConfig());
            // Closing and at once reopening is the case under test: a read loop left over from the
            // first open would run next to the new one.
            await service.CloseConnectAsync();
            await service.OpenConnectAsync(new CanUniversalConfig());
            await service.SendCanMsgFirstAsync(CanMessage.Create(0x100, new byte[0], 0));
            await WaitUntil(() => inHandler == 1);
            // A second loop would take this frame while the first one is still in the handler.
            await service.SendCanMsgFirstAsync(CanMessage.Create(0x101, new byte[0], 0));
            // Gives a possible second loop 500 ms to pick up frame 0x101 and enter the handler
            // before release.
            await Task.Delay(500);
            release.Set();
            // Both frames must still arrive, so the single loop handles them one after the other
            // once released.
            await WaitUntil(() => received == 2);
            await service.CloseConnectAsync();

            Assert.False(overlapped);
        }

        /// <summary>
        /// A busy UI thread: work posted back to it never runs while it waits.
        /// </summary>
        private sealed class BusyUiContext : SynchronizationContext
        {
            /// <summary>
            /// Drops every posted callback. Any await in Dispose that resumes on the captured
            /// context would never continue, and Join would time out.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state) { }
        }

        [Theory]
        [InlineData("gcan")]
        [InlineData("pcan")]
        [InlineData("tcan")]
        public async Task DisposeOnUiThreadCloses(string adapter)
        {
            var service = CreateService(adapter);
            await service.OpenConnectAsync(new CanUniversalConfig());
            // Dispose is called synchronously on a thread whose current context is BusyUiContext.
            // The cast requires each service to implement IDisposable.
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BusyUiContext());
                ((IDisposable)service).Dispose();
            }) { IsBackground = true };
            ui.Start();

            // The five-second Join bounds the test if Dispose blocks, and the thread is a
            // background thread so a stuck one does not keep the process alive.
            Assert.True(ui.Join(TimeSpan.FromSeconds(5)));
            Assert.False(service.IsCanConnect);
        }

        [Theory]
        [InlineData("gcan")]
        [InlineData("pcan")]
        [InlineData("tcan")]
        public async Task SendBeforeOpenAndSecondReadLoopThrow(string adapter)
        {
            var service = CreateService(adapter);
            // ThrowsAsync awaits the delegate, so the test passes whether the send throws at once
            // or returns a task that faults.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendCanMsgFirstAsync(CanMessage.Create(1, new byte[0], 0)));

            await service.OpenConnectAsync(new CanUniversalConfig());
            try
            {
                // The test expects open to have started reading already, so an explicit
                // StartReadCanData is a second loop and must throw.
                Assert.Throws<InvalidOperationException>(() => service.StartReadCanData());
            }
            finally
            {
                // The finally block closes the connection even when the assert fails, so later
                // tests do not find the device still open.
                await service.CloseConnectAsync();
            }
        }
    }
}
