using Xunit;
namespace DM.Service.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void DatabaseAnswers()
        {
            TestDatabase.Clear();
            Assert.Equal(0L, TestDatabase.Execute("SELECT count(*) FROM dispatch_message"));
        }
    }
}
