/*
 * Checks Character.UpdateWalking while sliding. With a zero move direction the character keeps its
 * facing and Unity logs no zero-vector error. With any other direction it turns to face that
 * direction. Standing builds a character facing east with the given m_moveDir, and Walk runs one
 * step while counting that error.
 */
using System;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SlideStandStillFixTests
    {
        public SlideStandStillFixTests(Game game)
        {
        }

        /// <summary>
        /// East is the starting facing; a rotation still equal to it shows the step did not turn
        /// the character.
        /// </summary>
        static readonly Quaternion East = Quaternion.LookRotation(Vector3.right);

        // Walks the character once on slippery ground; returns how often the zero-vector error was logged.
        static int Walk(Character character)
        {
            int errors = 0;
            // The handler matches the exact message text, so any other log line is ignored.
            Action<string, string, LogType> count = (message, _, __) =>
            {
                if (message == "Look rotation viewing vector is zero") errors++;
            };
            Application.logMessageReceived += count;
            try
            {
                character.UpdateWalking(0.02f);
            }
            finally
            {
                // Removed in finally, so an exception in UpdateWalking can't leave the counter
                // attached to Unity's global log event.
                Application.logMessageReceived -= count;
            }
            return errors;
        }

        static Character Standing(Vector3 moveDir)
        {
            var character = new GameObject("character").AddComponent<Character>();
            character.transform.rotation = East;
            character.m_moveDir = moveDir;
            return character;
        }

        [Fact]
        public void StandingStillWithNoSlideKeepsFacingAndLogsNothing()
        {
            Character character = Standing(Vector3.zero);
            Assert.Equal(0, Walk(character));
            Assert.Equal(East, character.transform.rotation);
        }

        [Fact]
        public void AnyOtherSlideTurnsAsBefore()
        {
            // One slide along an axis and one with negative x and small z, so the turn is checked
            // in more than one direction.
            foreach (Vector3 slide in new[] { Vector3.forward, new Vector3(-0.3f, 0, 0.1f) })
            {
                Character character = Standing(slide);
                Assert.Equal(0, Walk(character));
                Assert.Equal(Quaternion.LookRotation(slide), character.transform.rotation);
            }
        }
    }
}
