using DiagnoseFramework;
using Xunit;

namespace KLineCanProtocols.Tests
{
    public class MicroCAN2Tests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReportsNoDeviceWithoutABoxOnThePort(bool portWithoutBox)
        {
            using (portWithoutBox ? new SerialLink() : null)
            {
                Assert.Equal("", new MicroCAN2().IsDevicePresent());
            }
        }
    }
}
