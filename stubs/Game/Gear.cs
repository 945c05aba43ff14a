// Stand-in for the game's gear component ids and GearIDRange, which reads and writes the GearJSON format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Gear
{
    /// <summary>
    /// The values are the "c" ids of GearJSON components.
    /// </summary>
    public enum eGearComponent : byte
    {
        None = 0,
        RecipeID = 1,
        CategoryDataBlockID = 2,
        StockDataBlockID = 3,
        MagDataBlockID = 4,
        FrontDataBlockID = 5,
        ReceiverDataBlockID = 16,
        SightDataBlockID = 21,
        SpreadScale = 30,
        FullAuto = 31
    }

    /// <summary>
    /// One gear item: its components (id to value), its public name and its Playfab fields.
    /// </summary>
    public class GearIDRange
    {
        public const int MaxComponents = 256;

        private readonly SortedDictionary<byte, uint> components = new SortedDictionary<byte, uint>();

        /// <summary>
        /// The components only, indexed by component id; 0 means absent.
        /// </summary>
        public struct Packet
        {
            public uint[] Comps;
        }

        public GearIDRange()
        {
        }

        public GearIDRange(string gearJson)
        {
            if (!TryApplyCompJSON(gearJson))
            {
                throw new FormatException("Not a GearJSON object with Packet.Comps.");
            }
        }

        public GearIDRange(Packet packet)
        {
            if (packet.Comps == null)
            {
                return;
            }

            int count = Math.Min(packet.Comps.Length, MaxComponents);
            for (int id = 1; id < count; id++)
            {
                if (packet.Comps[id] != 0)
                {
                    components[(byte)id] = packet.Comps[id];
                }
            }
        }

        public string PublicGearName { get; set; }

        public string PlayfabItemInstanceId { get; set; }

        public string PlayfabItemId { get; set; }

        public string PlayfabItemName { get; set; }

        public int OfflineGearType { get; set; }

        public uint GetCompID(eGearComponent component)
        {
            return components.TryGetValue((byte)component, out uint value) ? value : 0;
        }

        /// <summary>
        /// Sets a component; 0 removes it. With keepExisting, a component that is already set is left alone
        /// and false is returned.
        /// </summary>
        public bool SetCompID(eGearComponent component, uint value, bool keepExisting)
        {
            byte id = (byte)component;
            if (id == (byte)eGearComponent.None)
            {
                return false;
            }

            if (keepExisting && components.ContainsKey(id))
            {
                return false;
            }

            if (value == 0)
            {
                components.Remove(id);
            }
            else
            {
                components[id] = value;
            }

            return true;
        }

        /// <summary>
        /// FNV-1a over the components in id order (id byte, then the value's four bytes).
        /// </summary>
        public uint GetChecksum()
        {
            uint hash = 2166136261;
            foreach (KeyValuePair<byte, uint> pair in components)
            {
                hash = Mix(hash, pair.Key);
                for (int shift = 0; shift < 32; shift += 8)
                {
                    hash = Mix(hash, (byte)(pair.Value >> shift));
                }
            }

            return hash;
        }

        public Packet GetPacketStruct()
        {
            var comps = new uint[MaxComponents];
            foreach (KeyValuePair<byte, uint> pair in components)
            {
                comps[pair.Key] = pair.Value;
            }

            return new Packet { Comps = comps };
        }

        public string ToJSON()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    if (PublicGearName != null)
                    {
                        writer.WriteString("Name", PublicGearName);
                    }

                    writer.WriteStartObject("Packet");
                    writer.WriteStartObject("Comps");
                    writer.WriteNumber("Length", components.Count);
                    int index = 0;
                    foreach (KeyValuePair<byte, uint> pair in components)
                    {
                        writer.WriteStartObject(SlotName(index));
                        writer.WriteNumber("c", pair.Key);
                        writer.WriteNumber("v", pair.Value);
                        writer.WriteEndObject();
                        index++;
                    }

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads Name and Packet.Comps. Components whose value is not a non-negative integer (or true) are
        /// skipped. The components are replaced only when the JSON is readable.
        /// </summary>
        public bool TryApplyCompJSON(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return false;
            }

            using (document)
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("Packet", out JsonElement packet) || packet.ValueKind != JsonValueKind.Object
                    || !packet.TryGetProperty("Comps", out JsonElement comps) || comps.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                var read = new SortedDictionary<byte, uint>();
                foreach (JsonProperty slot in comps.EnumerateObject())
                {
                    if (slot.Value.ValueKind != JsonValueKind.Object
                        || !slot.Value.TryGetProperty("c", out JsonElement c) || c.ValueKind != JsonValueKind.Number
                        || !c.TryGetByte(out byte id) || id == (byte)eGearComponent.None
                        || !slot.Value.TryGetProperty("v", out JsonElement v) || !TryReadValue(v, out uint value))
                    {
                        continue;
                    }

                    // 0 means unset; for a repeated id the last set value wins.
                    if (value != 0)
                    {
                        read[id] = value;
                    }
                }

                if (root.TryGetProperty("Name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
                {
                    PublicGearName = name.GetString();
                }

                components.Clear();
                foreach (KeyValuePair<byte, uint> pair in read)
                {
                    components.Add(pair.Key, pair.Value);
                }
            }

            return true;
        }

        private static bool TryReadValue(JsonElement v, out uint value)
        {
            value = 0;
            switch (v.ValueKind)
            {
                case JsonValueKind.Number:
                    return v.TryGetUInt32(out value);
                case JsonValueKind.True:
                    value = 1;
                    return true;
                case JsonValueKind.False:
                    return true;
                default:
                    return false;
            }
        }

        private static uint Mix(uint hash, byte value)
        {
            return (hash ^ value) * 16777619;
        }

        /// <summary>
        /// Slot keys a..z, then aa, ab, ... for a range with more than 26 components.
        /// </summary>
        private static string SlotName(int index)
        {
            string name = string.Empty;
            index++;
            while (index > 0)
            {
                index--;
                name = (char)('a' + index % 26) + name;
                index /= 26;
            }

            return name;
        }
    }
}
