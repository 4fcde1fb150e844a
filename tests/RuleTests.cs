using DeskHubSetup;
using Xunit;

namespace DeskHubSetup.Tests
{
    public class RuleTests
    {
        [Fact]
        public void RustDeskIdIsGroupedByThreeDigits()
        {
            Assert.Equal("123 456 789", SystemHelper.FormatRustDeskId(" 123456789 "));
            Assert.Equal("12345", SystemHelper.FormatRustDeskId("12345"));
        }
    }
}
