using Xunit;

namespace Telvomex.Tests
{
    public class StartTests
    {
        [Fact]
        public void DesktopStartShowsTheGrid()
        {
            using (Session s = new Session("desktop"))
            {
                s.Do("wait 5");
                Assert.Contains("Grid/A/columnHeader = \"A\"", s.Do("show"));
            }
        }
    }
}
