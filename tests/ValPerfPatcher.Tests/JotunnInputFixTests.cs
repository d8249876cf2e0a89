/*
 * Checks that Jotunn's InputManager builds the "Joy!" name for a button once and reuses it across
 * the down, held and up queries, with the answers unchanged. Last holds the most recent name
 * built, and Pressed and Held are the sets the queries read.
 */
using Jotunn.Managers;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class JotunnInputFixTests
    {
        readonly InputManager _input = new InputManager();

        public JotunnInputFixTests(Game game)
        {
        }

        [Fact]
        public void TheSameButtonGivesTheSameCachedName()
        {
            _input.ZInput_GetButtonDown("Use");
            string first = InputManager.Last;
            _input.ZInput_GetButton("Use");
            // The same reference across the three queries shows the name came from the cache.
            Assert.Same(first, InputManager.Last);
            _input.ZInput_GetButtonUp("Use");
            Assert.Same(first, InputManager.Last);
            Assert.Equal("Joy!Use", first);
        }

        [Fact]
        public void AnswersAreUnchangedAndANullNameGivesJoyAlone()
        {
            InputManager.Pressed.Add("Joy!Jump");
            InputManager.Held.Add("Attack");
            try
            {
                Assert.True(_input.ZInput_GetButtonDown("Jump"));
                // Attack is only in Held and has no "Joy!" entry in Pressed, so the down query
                // gives false.
                Assert.False(_input.ZInput_GetButtonDown("Attack"));
                Assert.True(_input.ZInput_GetButton("Attack"));
                Assert.Equal("Joy!Attack", InputManager.Last);
                Assert.False(_input.ZInput_GetButtonUp("Jump"));
                Assert.False(_input.ZInput_GetButton(null));
                // A null name adds nothing, leaving "Joy!" alone.
                Assert.Equal("Joy!", InputManager.Last);
            }
            finally
            {
                InputManager.Pressed.Clear();
                InputManager.Held.Clear();
            }
        }
    }
}
