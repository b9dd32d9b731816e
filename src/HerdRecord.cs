/*
 * Holds one stored slot and converts it to and from a single pipe-separated string of seven
 * fields: prefab, health, max health, level, user id, ZDO id and name. An empty prefab means an
 * empty slot, which Format writes as an empty string and TryParse rejects.
 */
using System;
using System.Globalization;

namespace Skyherd
{
    internal struct HerdRecord
    {
        public string Prefab;
        public float Health;
        public float MaxHealth;
        public int Level;
        public long UserId;
        public uint ZdoId;
        public string Name;

        public bool Occupied
        {
            get { return !string.IsNullOrEmpty(Prefab); }
        }

        public ZDOID Origin
        {
            get
            {
                // Two zero id parts stand for no origin and give ZDOID.None rather than a zero id.
                if (UserId == 0L && ZdoId == 0)
                {
                    return ZDOID.None;
                }
                return new ZDOID(UserId, ZdoId);
            }
        }

        public static string Format(HerdRecord record)
        {
            if (!record.Occupied)
            {
                return "";
            }
            string name = record.Name ?? "";
            // Name is the last field and is free text, so newlines and pipes are replaced to keep
            // it one field; for example, Health 12.34567, MaxHealth 20, Level 2, ids 0 and 0, and
            // name a|b give Prefab|12.346|20|2|0|0|a/b.
            name = name.Replace("\n", " ").Replace("|", "/");
            return string.Join("|", new string[]
            {
                record.Prefab,
                record.Health.ToString("0.###", CultureInfo.InvariantCulture),
                record.MaxHealth.ToString("0.###", CultureInfo.InvariantCulture),
                record.Level.ToString(CultureInfo.InvariantCulture),
                record.UserId.ToString(CultureInfo.InvariantCulture),
                record.ZdoId.ToString(CultureInfo.InvariantCulture),
                name
            });
        }

        public static bool TryParse(string raw, out HerdRecord record)
        {
            record = default(HerdRecord);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            string[] fields = raw.Split('|');
            if (fields.Length < 7)
            {
                return false;
            }
            float health, max;
            int level;
            long user;
            uint zdo;
            if (!float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out health) ||
                !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out max) ||
                !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out level) ||
                !long.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out user) ||
                !uint.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out zdo))
            {
                return false;
            }
            record.Prefab = fields[0];
            record.Health = health;
            record.MaxHealth = max;
            record.Level = level;
            record.UserId = user;
            record.ZdoId = zdo;
            // Everything from field six on is rejoined, so a name containing pipes from another
            // writer comes back whole.
            record.Name = string.Join("|", fields, 6, fields.Length - 6);
            // A string that parses but has an empty prefab still returns false.
            return record.Occupied;
        }
    }
}
