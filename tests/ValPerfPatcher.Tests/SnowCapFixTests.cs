/*
 * Checks how much snow UpdateSnowVisual draws on placed pieces. Piece builds a piece with full
 * build-up and a snow child object. Drawn redraws the snow and returns the child's y scale, while
 * Shown only reads it back. Objects are drawn at the cap while building parts and Deep North
 * pieces keep full snow. Changing any of the four snow settings redraws the snow already shown,
 * without touching the saved build-up.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SnowCapFixTests
    {
        public SnowCapFixTests(Game game)
        {
        }

        // A piece under full snow (build-up 1) in a biome; the snow drawn is 0 to 1 tall.
        static WearNTear Piece(string name, Piece.PieceCategory category, Heightmap.Biome biome = Heightmap.Biome.Meadows)
        {
            var go = new GameObject(name, typeof(Piece), typeof(WearNTear));
            go.GetComponent<Piece>().m_category = category;
            WearNTear wnt = go.GetComponent<WearNTear>();
            wnt.m_biome = biome;
            wnt.m_snowBuildup = 1f;
            // The snow child is what UpdateSnowVisual scales. Its local y scale is read back as
            // the drawn height.
            wnt.m_snow = new GameObject("snow");
            wnt.m_snow.transform.SetParent(go.transform);
            return wnt;
        }

        static float Drawn(WearNTear wnt)
        {
            wnt.UpdateSnowVisual();
            // The stored build-up must stay 1: only the drawn height is capped, never the saved
            // value.
            Assert.Equal(1f, wnt.m_snowBuildup);
            return wnt.m_snow.transform.localScale.y;
        }

        /// <summary>
        /// Reads the height without redrawing, so after a settings change it shows whether the
        /// change itself redrew the snow.
        /// </summary>
        static float Shown(WearNTear wnt) => wnt.m_snow.transform.localScale.y;

        [Fact]
        public void SnowOnObjectsIsDrawnAtMostTheCap()
        {
            WearNTear kiln = Piece("charcoal_kiln(Clone)", global::Piece.PieceCategory.Crafting);
            try
            {
                // (0.25 + 0.75 × 10 %) drawn, the saved 1 kept
                Assert.Equal(0.1f, Drawn(kiln), 3);
            }
            finally
            {
                Object.Destroy(kiln.gameObject);
            }
        }

        [Fact]
        public void BuildingPartsAndTheDeepNorthKeepTheGamesSnow()
        {
            WearNTear wall = Piece("stone_wall(Clone)", global::Piece.PieceCategory.Building);
            // wood_stack is in the Building category yet is capped like an object, while
            // stone_wall keeps full snow.
            WearNTear pile = Piece("wood_stack(Clone)", global::Piece.PieceCategory.Building);
            WearNTear north = Piece("piece_chest(Clone)", global::Piece.PieceCategory.Furniture, Heightmap.Biome.DeepNorth);
            // bare has neither a Piece nor a snow child. The call must leave its build-up as it
            // was and not fail.
            var bare = new GameObject("beam", typeof(WearNTear)).GetComponent<WearNTear>();
            bare.m_snowBuildup = 1f;
            try
            {
                Assert.Equal(1f, Drawn(wall));
                Assert.Equal(0.1f, Drawn(pile), 3);
                Assert.Equal(1f, Drawn(north));
                // A piece with no snow drawn, and no Piece, is left as it is.
                bare.UpdateSnowVisual();
                Assert.Equal(1f, bare.m_snowBuildup);
            }
            finally
            {
                foreach (WearNTear w in new[] { wall, pile, north, bare }) Object.Destroy(w.gameObject);
            }
        }

        [Fact]
        public void ChangedSettingsRedrawTheSnowShown()
        {
            WearNTear wall = Piece("stone_wall(Clone)", global::Piece.PieceCategory.Building);
            WearNTear north = Piece("piece_chest(Clone)", global::Piece.PieceCategory.Furniture, Heightmap.Biome.DeepNorth);
            string[] keys = { "Snow cap percent", "Capped pieces", "Cap Deep North too", "Cap applies to" };
            // The four settings are shared by the whole collection, so their values are saved here
            // and put back in finally.
            object[] old = keys.Select(k => Game.Setting(k).BoxedValue).ToArray();
            try
            {
                // Both pieces are drawn once first. After that, only the setting changes below may
                // alter what Shown reads.
                Drawn(wall);
                Drawn(north);
                Game.Setting("Snow cap percent").BoxedValue = 40f;
                // The blank item before the comma is skipped. Stone_Wall, in other letter case,
                // still matches stone_wall(Clone), so the wall drops to 40 %.
                Game.Setting("Capped pieces").BoxedValue = " , Stone_Wall";
                Assert.Equal(0.4f, Shown(wall), 3);
                // The Deep North chest stays full until Cap Deep North too is switched on.
                Assert.Equal(1f, Shown(north));
                Game.Setting("Cap Deep North too").BoxedValue = true;
                Assert.Equal(0.4f, Shown(north), 3);

                Game.Setting("Capped pieces").BoxedValue = "";
                // With the list emptied again the wall is back to full snow.
                Assert.Equal(1f, Shown(wall));
                // AllPieces caps the wall even with an empty list.
                Game.Setting("Cap applies to").BoxedValue = SnowCapScope.AllPieces;
                Assert.Equal(0.4f, Shown(wall), 3);
                Game.Setting("Cap applies to").BoxedValue = SnowCapScope.ListedPieces;
                // Back to ListedPieces with an empty list, the chest is no longer capped, even
                // though Deep North capping is still on.
                Assert.Equal(1f, Shown(north));
                // At 100 % the cap equals full snow, so even with AllPieces the wall shows 1.
                Game.Setting("Snow cap percent").BoxedValue = 100f;
                Game.Setting("Cap applies to").BoxedValue = SnowCapScope.AllPieces;
                Assert.Equal(1f, Shown(wall));
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++) Game.Setting(keys[i]).BoxedValue = old[i];
                Object.Destroy(wall.gameObject);
                Object.Destroy(north.gameObject);
            }
        }
    }
}
