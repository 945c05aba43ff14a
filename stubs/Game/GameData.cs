// Stand-in for the game's GameData datablocks, loaded from stubs/Game/gamedata.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace GameData
{
    /// <summary>
    /// A datablock type keeps its own set of blocks; GetBlock finds the first block with an id.
    /// </summary>
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly object Gate = new object();
        private static System.Collections.Generic.List<T> Blocks = new System.Collections.Generic.List<T>();
        private static Dictionary<uint, T> ById = new Dictionary<uint, T>();

        public string name;
        public uint persistentID;

        /// <summary>The block with this persistent ID, or null.</summary>
        public static T GetBlock(uint id)
        {
            lock (Gate)
            {
                return ById.TryGetValue(id, out T block) ? block : null;
            }
        }

        /// <summary>Every block in load order (empty before the data is loaded).</summary>
        public static System.Collections.Generic.List<T> GetAllBlocks()
        {
            lock (Gate)
            {
                return new System.Collections.Generic.List<T>(Blocks);
            }
        }

        /// <summary>Host side: replaces the set. For a repeated persistent ID the first block wins GetBlock.</summary>
        public static void Setup(IEnumerable<T> blocks)
        {
            var list = new System.Collections.Generic.List<T>();
            var byId = new Dictionary<uint, T>();
            if (blocks != null)
            {
                foreach (T block in blocks)
                {
                    if (block == null)
                    {
                        continue;
                    }

                    list.Add(block);
                    byId.TryAdd(block.persistentID, block);
                }
            }

            lock (Gate)
            {
                Blocks = list;
                ById = byId;
            }
        }
    }

    public class GearSightPartGeneral
    {
        public string PublicName { get; set; }
    }

    public class GearSightPartProperties
    {
        public float WorldFovZoom { get; set; }

        public float GearFovZoom { get; set; }
    }

    public class GearSightPartDataBlock : GameDataBlockBase<GearSightPartDataBlock>
    {
        public GearSightPartGeneral General { get; set; }

        public GearSightPartProperties SightProperties { get; set; }
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON { get; set; }
    }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public uint BaseItem { get; set; }

        /// <summary>Host side: the magazine size of weapons of this category.</summary>
        public int ClipSize { get; set; }

        /// <summary>Host side: weapons of this category open a barrel bone to reload.</summary>
        public bool BarrelBone { get; set; }
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public Player.InventorySlot inventorySlot;
        public Crosshair crosshair;

        public bool ShowCrosshairWhenAiming { get; set; }
    }

    /// <summary>
    /// Host side: reads the data file and fills every block set and the text table.
    /// </summary>
    public static class GameDataLoader
    {
        public static void Load(string path)
        {
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = document.RootElement;

                var texts = new Dictionary<uint, string>();
                if (root.TryGetProperty("Text", out JsonElement textTable))
                {
                    foreach (JsonProperty entry in textTable.EnumerateObject())
                    {
                        texts[uint.Parse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture)] = entry.Value.GetString();
                    }
                }

                Localization.Text.Load(texts);

                GearSightPartDataBlock.Setup(ReadBlocks(root, "Sights", element =>
                {
                    var block = new GearSightPartDataBlock();
                    if (element.TryGetProperty("General", out JsonElement general) && general.ValueKind == JsonValueKind.Object)
                    {
                        block.General = new GearSightPartGeneral { PublicName = ReadString(general, "PublicName") };
                    }

                    if (element.TryGetProperty("SightProperties", out JsonElement properties) && properties.ValueKind == JsonValueKind.Object)
                    {
                        block.SightProperties = new GearSightPartProperties
                        {
                            WorldFovZoom = ReadFloat(properties, "WorldFovZoom"),
                            GearFovZoom = ReadFloat(properties, "GearFovZoom")
                        };
                    }

                    return block;
                }));

                ItemDataBlock.Setup(ReadBlocks(root, "Items", element => new ItemDataBlock
                {
                    inventorySlot = Enum.Parse<Player.InventorySlot>(element.GetProperty("inventorySlot").GetString()),
                    crosshair = Enum.Parse<Crosshair>(element.GetProperty("crosshair").GetString()),
                    ShowCrosshairWhenAiming = element.TryGetProperty("ShowCrosshairWhenAiming", out JsonElement show) && show.GetBoolean()
                }));

                GearCategoryDataBlock.Setup(ReadBlocks(root, "Categories", element => new GearCategoryDataBlock
                {
                    BaseItem = element.GetProperty("BaseItem").GetUInt32(),
                    ClipSize = element.TryGetProperty("ClipSize", out JsonElement clip) ? clip.GetInt32() : 0,
                    BarrelBone = element.TryGetProperty("BarrelBone", out JsonElement barrel) && barrel.GetBoolean()
                }));

                PlayerOfflineGearDataBlock.Setup(ReadBlocks(root, "Gear", element => new PlayerOfflineGearDataBlock
                {
                    // The file holds GearJSON as an object; the game keeps it as text.
                    GearJSON = element.TryGetProperty("GearJSON", out JsonElement gear) ? gear.GetRawText() : null
                }));
            }
        }

        private static System.Collections.Generic.List<T> ReadBlocks<T>(JsonElement root, string section, Func<JsonElement, T> read)
            where T : GameDataBlockBase<T>
        {
            var blocks = new System.Collections.Generic.List<T>();
            if (!root.TryGetProperty(section, out JsonElement array))
            {
                return blocks;
            }

            foreach (JsonElement element in array.EnumerateArray())
            {
                T block = read(element);
                block.persistentID = element.GetProperty("persistentID").GetUInt32();
                block.name = ReadString(element, "name");
                blocks.Add(block);
            }

            return blocks;
        }

        private static string ReadString(JsonElement element, string property)
        {
            return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static float ReadFloat(JsonElement element, string property)
        {
            return element.TryGetProperty(property, out JsonElement value) ? value.GetSingle() : 0f;
        }
    }
}
