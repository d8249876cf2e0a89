using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        readonly Game _game;

        public StartTests(Game game) => _game = game;

        [Fact]
        public void ChainloaderStartsTheGame()
        {
            Assert.Contains("Chainloader startup complete", _game.Log);
        }
    }
}
