// Stand-in for the favourites class of an inventory mod (UserConfig), compiled into each favourites mod stand-in:
// favourite slots and items per character in the mod's own save file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace Favourites
{
    // One character's favourites, loaded from and saved to <mod>/<id>.txt in the config folder.
    public class UserConfig
    {
        static readonly Dictionary<long, UserConfig> configs = new Dictionary<long, UserConfig>();

        readonly long _uid;
        public HashSet<Vector2i> favoritedSlots = new HashSet<Vector2i>();
        public HashSet<string> favoritedItems = new HashSet<string>();
        // Marked for the trash; not a favourite.
        public HashSet<string> trashFlaggedItems = new HashSet<string>();

        public UserConfig(long uid)
        {
            _uid = uid;
            Load();
        }

        public static UserConfig GetPlayerConfig(long uid)
        {
            if (!configs.TryGetValue(uid, out UserConfig config)) configs[uid] = config = new UserConfig(uid);
            return config;
        }

        string FilePath => Path.Combine(Paths.ConfigPath ?? ".", typeof(UserConfig).Assembly.GetName().Name, _uid + ".txt");

        // Lines "slot x y", "item name" and "trash name".
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, favoritedSlots.Select(s => "slot " + s.x + " " + s.y)
                .Concat(favoritedItems.Select(i => "item " + i))
                .Concat(trashFlaggedItems.Select(i => "trash " + i)));
        }

        public void Load()
        {
            favoritedSlots = new HashSet<Vector2i>();
            favoritedItems = new HashSet<string>();
            trashFlaggedItems = new HashSet<string>();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split(new[] { ' ' }, 2);
                if (parts.Length < 2) continue;
                if (parts[0] == "slot")
                {
                    string[] xy = parts[1].Split(' ');
                    favoritedSlots.Add(new Vector2i(int.Parse(xy[0]), int.Parse(xy[1])));
                }
                else if (parts[0] == "item") favoritedItems.Add(parts[1]);
                else if (parts[0] == "trash") trashFlaggedItems.Add(parts[1]);
            }
        }

        public void ResetAllFavoriting()
        {
            favoritedSlots = new HashSet<Vector2i>();
            favoritedItems = new HashSet<string>();
            Save();
        }
    }
}
