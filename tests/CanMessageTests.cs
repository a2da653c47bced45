/*
 * Checks that CanMessage.Create copies only the first dataLen bytes and builds uppercase hex text,
 * and that CanUniversalConfig raises a read interval below 300 to 300.
 */
using Xunit;

namespace CanLink.Tests
{
    public class CanMessageTests
    {
        [Fact]
        public void CreateCopiesOnlyDataLenBytesAndFillsHexText()
        {
            var source = new byte[] { 0x12, 0xAB, 0xFF };
            var msg = CanMessage.Create(0x123, source, 2);
            // Changing the source after Create checks that Data is a copy, not the caller's array.
            source[0] = 0;

            Assert.Equal(new byte[] { 0x12, 0xAB }, msg.Data);
            Assert.Equal("12AB", msg.DataMessage);
            Assert.Equal(2, msg.DataLen);
            // Without the flag argument, Create makes a standard frame.
            Assert.False(msg.IsExtended);
        }

        [Fact]
        public void ReadCanDataIntervalRaisesValuesBelow300()
        {
            var config = new CanUniversalConfig { ReadCanDataInterval = 100 };
            Assert.Equal(300, config.ReadCanDataInterval);
            config.ReadCanDataInterval = 500;
            Assert.Equal(500, config.ReadCanDataInterval);
        }
    }
}
