// Stand-in for the game's localization text table, filled from stubs/Game/gamedata.json.
using System.Collections.Generic;
using System.Globalization;

namespace Localization
{
    public static class Text
    {
        private static readonly Dictionary<uint, string> Table = new Dictionary<uint, string>();

        /// <summary>
        /// The loaded string for the id, or the id itself as text when the table has no entry.
        /// </summary>
        public static string Get(uint id)
        {
            lock (Table)
            {
                if (Table.TryGetValue(id, out string text))
                {
                    return text;
                }
            }

            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Host side: replaces the table.
        /// </summary>
        public static void Load(IDictionary<uint, string> table)
        {
            lock (Table)
            {
                Table.Clear();
                if (table == null)
                {
                    return;
                }

                foreach (KeyValuePair<uint, string> entry in table)
                {
                    Table[entry.Key] = entry.Value;
                }
            }
        }
    }
}
