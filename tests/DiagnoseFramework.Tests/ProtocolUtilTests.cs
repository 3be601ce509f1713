using System.Threading;
using DiagnoseFramework;
using Xunit;

namespace DiagnoseFramework.Tests
{
    public class ProtocolUtilTests
    {
        [Fact]
        public void TimeGetTimeCountsMilliseconds()
        {
            var start = ProtocolUtil.timeGetTime();
            Thread.Sleep(50);
            var elapsed = ProtocolUtil.timeGetTime() - start;
            Assert.InRange(elapsed, 45, 1000);
        }
    }
}
