using Pelbeza.Handlers.Command;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The developer console's command line parser and command handler.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void ParsesQuotedArgumentsAndAnUnclosedQuoteToTheEnd()
        {
            Assert.Equal(new[] { "message", "hello there", "x" }, CommandLineParser.Parse("message \"hello there\" x"));
            Assert.Equal(new[] { "message", "hello there" }, CommandLineParser.Parse("message \"hello there"));
            Assert.Equal(new[] { "message", "'hello there" }, CommandLineParser.Parse("message 'hello there"));
        }
    }
}
