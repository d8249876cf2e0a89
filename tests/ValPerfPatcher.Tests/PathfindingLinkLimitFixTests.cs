/*
 * Tests the pathfinding tile timeout under a link limit. Above 45,000 NavMesh links in total,
 * tiles idle for more than 10 s are dropped until the total is under 40,000. Otherwise only the
 * game's 60 s timeout applies. Tiles are built by hand with a chosen link count and idle time, and
 * each test removes its links at the end.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class PathfindingLinkLimitFixTests
    {
        public PathfindingLinkLimitFixTests(Game game)
        {
        }

        /// <summary>
        /// Builds a tile keyed at (x, 0, 0) with `links` real NavMesh links, last poked
        /// `idleSeconds` before the current time.
        /// </summary>
        static void Tile(Pathfinding paths, int x, int links, float idleSeconds)
        {
            var tile = new Pathfinding.NavMeshTile { m_pokeTime = Time.time - idleSeconds };
            for (int i = 0; i < links; i++) tile.m_links.Add(NavMesh.AddLink(new NavMeshLinkData()));
            paths.m_tiles[new Vector3Int(x, 0, 0)] = tile;
        }

        /// <summary>
        /// The x keys of the tiles still present, sorted, so the asserts can compare them with
        /// arrays.
        /// </summary>
        static int[] Left(Pathfinding paths) => paths.m_tiles.Keys.Select(k => k.x).OrderBy(x => x).ToArray();

        static void Clear(Pathfinding paths)
        {
            // Removes each tile's links from the NavMesh before the dictionary is emptied, so no
            // links carry over to the next test.
            foreach (Pathfinding.NavMeshTile tile in paths.m_tiles.Values) paths.ClearLinks(tile);
            paths.m_tiles.Clear();
        }

        [Fact]
        public void Above45000LinksTilesIdleFor10SecondsAreDropped()
        {
            var paths = new GameObject("Pathfinding").AddComponent<Pathfinding>();
            Time.time = 1000f;
            Tile(paths, 1, 16000, 11f);
            Tile(paths, 2, 15000, 30f);
            // 16,000 + 15,000 + 15,000 = 46,000 links, which is over 45,000; tiles 1 and 2 are
            // idle for more than 10 s, and tile 3 for only 2 s.
            Tile(paths, 3, 15000, 2f);

            paths.TimeoutTiles();

            Assert.Equal(new[] { 3 }, Left(paths));
            Clear(paths);
        }

        [Fact]
        public void DropsUntilUnder40000ThenWaitsTheGames60Seconds()
        {
            var paths = new GameObject("Pathfinding").AddComponent<Pathfinding>();
            Time.time = 2000f;
            Tile(paths, 1, 42000, 2f);
            Tile(paths, 2, 4000, 11f);
            // 46,000 links, so tile 2 (idle 11 s) is dropped, leaving 42,000.
            paths.TimeoutTiles();
            // 43,000 links: under 45,000 but not yet under 40,000, so idle tiles still go.
            Tile(paths, 3, 1000, 11f);
            paths.TimeoutTiles();
            // Tile 3 is dropped on that second pass, and the busy tile 1 stays.
            Assert.Equal(new[] { 1 }, Left(paths));

            Clear(paths);
            Tile(paths, 1, 30000, 2f);
            // 30,000 links is under 45,000, so the 10 s rule is off from here.
            paths.TimeoutTiles();
            Tile(paths, 4, 1000, 11f);
            paths.TimeoutTiles();
            // Tile 4 has been idle 11 s but stays, because only the 60 s timeout applies.
            Assert.Equal(new[] { 1, 4 }, Left(paths));
            // Tile 4 is now idle 61 s, past 60; tile 1 is poked at the new time so it survives.
            Time.time += 50f;
            paths.m_tiles[new Vector3Int(1, 0, 0)].m_pokeTime = Time.time;
            paths.TimeoutTiles();
            Assert.Equal(new[] { 1 }, Left(paths));
            Clear(paths);
        }
    }
}
