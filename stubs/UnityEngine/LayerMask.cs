// Stand-in for Unity's layers (LayerMask): Unity's built-in layers and the game's own, numbered by this stand-in.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers keep their numbers; the game's layers are numbered from 8 here.
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["piece"] = 8, ["static_solid"] = 9, ["terrain"] = 10, ["vehicle"] = 11, ["Default_small"] = 12,
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        /// <summary>-1 for a name that is no layer.</summary>
        public static int NameToLayer(string layerName) =>
            layerName != null && Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
