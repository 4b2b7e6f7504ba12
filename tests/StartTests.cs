using Xunit;

namespace Telvomex.Tests
{
    public class StartTests
    {
        [Fact]
        public void DesktopStartShowsLoadingThenTheGrid()
        {
            using (Session s = new Session("desktop", atLoader: true))
            {
                s.Do("wait 0.05");
                Assert.Contains("Loader/txt = \"Loading\"", s.Do("show"));
                s.Do("wait 5");
                string shown = s.Do("show");
                Assert.Contains("Grid/A/columnHeader = \"A\"", shown);
                Assert.Contains("Grid/A/grid/A1/txt = \"Available\"", shown);
            }
        }
    }
}
