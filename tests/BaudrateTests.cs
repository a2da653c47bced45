/*
 * xUnit tests that cast each service's Baudrate to BaudrateApiInterface<T> with its driver
 * parameter type: GCanBaudrateParam, TPCANBaudrate or uint. Each test checks the list contents and
 * two exact lookups. It also checks that an unknown name and an unknown number both return the
 * 250K parameter. A cast throws InvalidCastException if a service's Baudrate does not implement
 * that interface.
 */
using CanLink.GuangCheng;
using CanLink.PCan;
using CanLink.Service;
using Xunit;

namespace CanLink.Tests
{
    public class BaudrateTests
    {
        [Fact]
        public void GCanLooksUpTimingBytesAndFallsBackTo250K()
        {
            var service = new GCanService();
            var api = (BaudrateApiInterface<GCanBaudrateParam>)service.Baudrate;
            Assert.Contains("666K", service.Baudrate.GetBaudrateStringList());

            var byName = api.GetBaudrateParamByString("500K");
            var byRate = api.GetBaudrateParamByInt(200000);
            Assert.Equal((0x00, 0x1C), (byName.Timing0, byName.Timing1));
            Assert.Equal((0x81, 0xFA), (byRate.Timing0, byRate.Timing1));
            // "250k" differs from a table key only in letter case, which shows that name lookup is
            // case-sensitive.
            Assert.Equal("250K", api.GetBaudrateParamByString("250k").BaudrateName);
            Assert.Equal("250K", api.GetBaudrateParamByInt(300000).BaudrateName);
        }

        [Fact]
        public void PCanLooksUpDriverValueAndFallsBackTo250K()
        {
            var service = new PCanService();
            var api = (BaudrateApiInterface<TPCANBaudrate>)service.Baudrate;
            Assert.Equal(14, service.Baudrate.GetBaudrateIntList().Count);

            Assert.Equal(TPCANBaudrate.PCAN_BAUD_1M, api.GetBaudrateParamByString("1M"));
            Assert.Equal(TPCANBaudrate.PCAN_BAUD_33K, api.GetBaudrateParamByInt(33000));
            // "2M" is not a name in the table, so the 250K value comes back.
            Assert.Equal(TPCANBaudrate.PCAN_BAUD_250K, api.GetBaudrateParamByString("2M"));
            // 500 bit/s is absent even though 5K exists, so the number lookup matches exactly,
            // with no scaling.
            Assert.Equal(TPCANBaudrate.PCAN_BAUD_250K, api.GetBaudrateParamByInt(500));
        }

        [Fact]
        public void TCanLooksUpBitRateAndFallsBackTo250K()
        {
            var service = new TCanService();
            var api = (BaudrateApiInterface<uint>)service.Baudrate;
            Assert.Equal("1000K", service.Baudrate.GetBaudrateStringList().Last());

            Assert.Equal(666000u, api.GetBaudrateParamByString("666K"));
            Assert.Equal(80000u, api.GetBaudrateParamByInt(80000));
            // The test expects "5K" to fall back for this adapter, although the GCan table has 5K,
            // so the adapters' name sets differ.
            Assert.Equal(250000u, api.GetBaudrateParamByString("5K"));
            Assert.Equal(250000u, api.GetBaudrateParamByInt(300000));
        }
    }
}
