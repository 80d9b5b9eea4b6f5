/*
 * Models one shared map pin and a capped store that merges incoming pins. PinRecord carries kind,
 * position, display fields and a revision, writes and reads itself in a fixed binary field order,
 * and rejects any loaded record that fails IsValid. For every kind but manual the id must equal
 * CanonicalId, so repeated reports of the same dungeon, ore rock or object land on one dictionary
 * entry. PinStore.Upsert applies kind-specific merge rules and bumps the revision on each accepted
 * write.
 */
using System;
using System.Globalization;
using System.IO;

namespace PelraNix {
    internal sealed class PinRecord {
        internal PinKind Kind;
        /// <summary>
        /// Starts at 1 for a new stored pin; a manual candidate must carry the stored revision, or
        /// 0 when new.
        /// </summary>
        internal int Revision;
        internal float X, Y, Z;
        internal int Color;
        internal bool Checked, Compass;
        internal long ObjectUser;
        internal uint ObjectId;
        /// <summary>
        /// Non-zero only on ore pins; 0 marks a legacy ore pin keyed without a prefab.
        /// </summary>
        internal int OrePrefab;

        internal const string MissingOreIcon = "ore:missing";

        internal const float LegacyOreRadius = 2.0f;

        /// <summary>
        /// A shallow copy suffices because every field is a value type or an immutable string.
        /// </summary>
        internal PinRecord Copy() { return (PinRecord)MemberwiseClone(); }
        /// <summary>
        /// Leaves out Id, Revision, the object reference and OrePrefab; Upsert compares the object
        /// reference itself.
        /// </summary>
        internal bool SameDisplay(PinRecord other) {
            return Name == other.Name && Kind == other.Kind && X == other.X && Y == other.Y && Z == other.Z && Icon == other.Icon
                && Color == other.Color && Checked == other.Checked && Compass == other.Compass && Percent == other.Percent;
        }

        internal bool IsMissingOre { get { return Kind == PinKind.Ore && Icon == MissingOreIcon; } }
        internal bool IsHiddenByOrePolicy(bool removeDepleted) {
            return Kind == PinKind.Ore && (IsMissingOre || (removeDepleted && Checked));
        }
        internal float DistanceSquared(float x, float y, float z) {
            float dx = X - x, dy = Y - y, dz = Z - z;
            return dx * dx + dy * dy + dz * dz;
        }

        internal bool MatchesOreObject(int prefab, float x, float y, float z) {
            return OrePrefab != 0 && OrePrefab == prefab && X == x && Y == y && Z == z;
        }

        /// <summary>
        /// Returns 3 within 0.125 units with the same name stem, 2 within 0.125 with a different
        /// stem, 1 within 2 units with the same stem, else 0. "Copper ore deposit" and "copper
        /// deposit" share the stem "Copper".
        /// </summary>
        internal int LegacyOreMatchRank(float x, float y, float z, string name) {
            float distance = DistanceSquared(x, y, z);
            bool sameStem = !string.IsNullOrWhiteSpace(Name) &&
                string.Equals(OreNameStem(Name), OreNameStem(name), StringComparison.OrdinalIgnoreCase);
            if (distance <= 0.015625f) return sameStem ? 3 : 2;
            return sameStem && distance <= 4f ? 1 : 0;
        }

        /// <summary>
        /// A tie at the best rank sets ambiguous but keeps the first match; a higher rank clears
        /// it. Ranks 2, 3, 3 keep the first 3 and set ambiguous.
        /// </summary>
        internal static void ConsiderOreMatch<T>(T candidate, int rank, ref T match, ref int bestRank, ref bool ambiguous)
            where T : class {
            if (rank == 0 || rank < bestRank) return;
            if (rank == bestRank) { ambiguous = true; return; }
            match = candidate; bestRank = rank; ambiguous = false;
        }

        /// <summary>
        /// The longest suffix is tried first so " ore deposit" is not cut to " ore"; null yields
        /// "".
        /// </summary>
        private static string OreNameStem(string name) {
            string stem = (name ?? "").Trim();
            if (stem.EndsWith(" ore deposit", StringComparison.OrdinalIgnoreCase))
                return stem.Substring(0, stem.Length - 12);
            if (stem.EndsWith(" deposit", StringComparison.OrdinalIgnoreCase))
                return stem.Substring(0, stem.Length - 8);
            if (stem.EndsWith(" ore", StringComparison.OrdinalIgnoreCase))
                return stem.Substring(0, stem.Length - 4);
            return stem;
        }

        /// <summary>
        /// Compares underlying values, so any kind declared at or after Ship counts as live.
        /// </summary>
        internal bool IsLive { get { return Kind >= PinKind.Ship; } }
        internal bool IsDiscovery {
            get { return Kind == PinKind.Ore || Kind == PinKind.Dungeon; }
        }
        /// <summary>
        /// A zero owner or marker never matches.
        /// </summary>
        internal bool MatchesGrave(long owner, uint marker) {
            return Kind == PinKind.Manual && Icon == "Death" && owner != 0 && marker != 0 &&
                   ObjectUser == owner && ObjectId == marker;
        }
        internal string ObjectKey { get { return ObjectUser.ToString(CultureInfo.InvariantCulture) + ":" + ObjectId.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Dungeons key on rounded X and Z only, so pins at different heights merge; ore keys on
        /// prefab and exact coordinates; other kinds use the kind byte and ObjectKey.
        /// </summary>
        internal string CanonicalId {
            get {
                if (Kind == PinKind.Dungeon) return DungeonKey(X, Z);
                if (OrePrefab != 0) return OreKey(OrePrefab, X, Y, Z);
                return ((byte)Kind).ToString(CultureInfo.InvariantCulture) + ":" + ObjectKey;
            }
        }

        internal string LegacyOreQueryKey { get { return Id + ":" + OreKey(0, X, Y, Z); } }

        internal static string OreKey(int prefab, float x, float y, float z) {
            // "R" round-trips each float, and -0f equals 0f so it prints as 0: OreKey(255, 1.5f,
            // -0f, -2f) gives "o:000000ff:1.5:0:-2".
            return string.Format(CultureInfo.InvariantCulture, "o:{0:x8}:{1:R}:{2:R}:{3:R}", prefab, x == 0f ? 0f : x, y == 0f ? 0f : y, z == 0f ? 0f : z);
        }
        internal static string DungeonKey(float x, float z) {
            // Math.Round rounds halves to even, so 2.5 gives "d:2" and 3.5 gives "d:4". Adding 0 turns
            // the -0 that -0.3 rounds to into 0, so both sides of 0 share "d:0".
            return "d:" + (Math.Round(x) + 0d).ToString(CultureInfo.InvariantCulture) + ":" + (Math.Round(z) + 0d).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NaN is tested on its own because it fails every comparison, while an infinite coordinate
        /// fails the 50000 bound. A manual pin needs a 32-hex-digit Guid id and no percent. Every
        /// other kind needs its canonical id plus a dungeon kind, an ore prefab or a non-zero
        /// object reference.
        /// </summary>
        internal bool IsValid() {
            if (Name.Length > 200 || Id.Length > 90 || Icon.Length > 80 || Math.Abs(X) > 50000 || Math.Abs(Y) > 50000 || Math.Abs(Z) > 50000 ||
                float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z) || Color < 0 || Color > 7 || Percent < -1 || Percent > 100 ||
                (byte)Kind > (byte)PinKind.ArtisanCrate || Revision < 0 || (OrePrefab != 0 && Kind != PinKind.Ore)) return false;
            if (Kind == PinKind.Manual) return Guid.TryParseExact(Id, "N", out _) && Percent == -1;
            // Requiring Id to equal CanonicalId ties the dictionary key to what the record
            // describes.
            return Id == CanonicalId && (Kind == PinKind.Dungeon || OrePrefab != 0 || (ObjectId != 0 && ObjectUser != 0));
        }

        internal void Write(BinaryWriter writer) { Write(writer, true); }
        /// <summary>
        /// Field order must match Read; without the ore prefab, Read must also be called with
        /// false, which sets OrePrefab to 0.
        /// </summary>
        internal void Write(BinaryWriter writer, bool includeOrePrefab) {
            writer.Write(Id); writer.Write((byte)Kind); writer.Write(Revision); writer.Write(Name);
            writer.Write(X); writer.Write(Y); writer.Write(Z); writer.Write(Icon);
            writer.Write(Color); writer.Write(Checked); writer.Write(Compass); writer.Write(Percent);
            writer.Write(ObjectUser); writer.Write(ObjectId);
            if (includeOrePrefab) writer.Write(OrePrefab);
        }
        internal static PinRecord Read(BinaryReader reader, bool includeOrePrefab = true) {
            PinRecord value = new PinRecord {
                Id = reader.ReadString(),
                Kind = (PinKind)reader.ReadByte(),
                Revision = reader.ReadInt32(),
                Name = reader.ReadString(),
                X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
                Icon = reader.ReadString(),
                Color = reader.ReadInt32(),
                Checked = reader.ReadBoolean(), Compass = reader.ReadBoolean(),
                Percent = reader.ReadInt32(), ObjectUser = reader.ReadInt64(), ObjectId = reader.ReadUInt32(),
                OrePrefab = includeOrePrefab ? reader.ReadInt32() : 0
            };
            if (!value.IsValid()) throw new InvalidDataException("Invalid shared pin record.");
            return value;
        }

        /// <summary>
        /// Empty defaults let IsValid take lengths on a new record; Percent -1 means no percent
        /// known.
        /// </summary>
        internal string Id = "";
        internal string Name = "";
        internal string Icon = "";
        internal int Percent = -1;
    }

    internal sealed class PinStore {
        /// <summary>
        /// Only new ids are refused when full; existing pins still update.
        /// </summary>
        internal const int Capacity = 10000;
        /// <summary>
        /// Returns true only when a changed record is stored, with current then pointing at it;
        /// otherwise current holds the existing record or null.
        /// </summary>
        internal bool Upsert(PinRecord candidate, int threshold, out PinRecord current,
            bool authoritativeOre = false, bool verifiedOreObject = false) {
            Pins.TryGetValue(candidate.Id, out current);
            if (!candidate.IsValid()) return false;
            if (current == null && Pins.Count >= Capacity) return false;
            PinRecord record = candidate.Copy();
            if (record.Kind == PinKind.Manual) {
                if (record.Revision != (current == null ? 0 : current.Revision)) return false;
            } else if (record.Kind == PinKind.Ore) {
                // An existing ore pin keeps its fields. Icon and object move only on authoritative
                // or verified reports, and percent only falls unless authoritative or unknown, so
                // 60 stays 60 against a plain report of 80.
                if (current != null) {
                    record = current.Copy();
                    if (authoritativeOre || verifiedOreObject) {
                        record.Icon = candidate.Icon;
                        record.ObjectUser = candidate.ObjectUser; record.ObjectId = candidate.ObjectId;
                    }
                    if (candidate.Percent >= 0 && (authoritativeOre || current.Percent < 0 || candidate.Percent < current.Percent))
                        record.Percent = candidate.Percent;
                    // A rock seen again after being marked missing takes the reported percent even
                    // if higher.
                    if ((authoritativeOre || verifiedOreObject) && current.IsMissingOre && !candidate.IsMissingOre)
                        record.Percent = candidate.Percent;
                }
                // Checked is derived: with threshold 0 only 0 percent checks the pin, and -1 never
                // does.
                record.Checked = record.Percent >= 0 && record.Percent <= threshold;
            } else if (record.Kind == PinKind.Dungeon) {
                int incomingPriority = DungeonNames.Priority(record.Icon, record.Name);
                string label = incomingPriority > 1 ?
                    DungeonNames.SpecificLabel(record.Name) : DungeonNames.ForPrefab(record.Icon);
                if (label != null) record.Name = label; else record.Icon = "";
                if (current != null) {
                    int currentPriority = DungeonNames.Priority(current.Icon, current.Name);
                    // A new name must strictly outrank the stored one; incoming priority is then
                    // at least 1, so label is non-null and the pin keeps its other fields.
                    if (incomingPriority <= currentPriority) return false;
                    record = current.Copy();
                    record.Name = label;
                    record.Icon = candidate.Icon;
                }
            }
            // Unchanged records are not rewritten, so repeats never raise the revision.
            if (current != null && record.SameDisplay(current) && record.ObjectUser == current.ObjectUser && record.ObjectId == current.ObjectId) return false;
            record.Revision = (current == null ? 0 : current.Revision) + 1;
            Pins[record.Id] = record; current = record;
            return true;
        }

        /// <summary>
        /// Only manual pins are deleted here, and only at the revision the caller last saw.
        /// </summary>
        internal bool DeleteManual(string id, int revision, out PinRecord current) {
            if (!Pins.TryGetValue(id, out current) || current.Kind != PinKind.Manual || current.Revision != revision) return false;
            Pins.Remove(id);
            return true;
        }

        /// <summary>
        /// An invalid replacement refuses before anything is removed, and a null one just deletes.
        /// True means the legacy pin is gone; updated stays null if Upsert makes no change.
        /// </summary>
        internal bool ReconcileLegacyOre(string id, PinRecord replacement,
            int threshold, out PinRecord updated) {
            updated = null;
            PinRecord current;
            if (!Pins.TryGetValue(id, out current) || current.Kind != PinKind.Ore || current.OrePrefab != 0 ||
                (replacement != null && (replacement.OrePrefab == 0 || !replacement.IsValid()))) return false;
            Pins.Remove(id);
            PinRecord record;
            if (replacement != null && Upsert(replacement, threshold, out record, true, false)) updated = record;
            return true;
        }

        /// <summary>
        /// Ordinal keys, so ids differing only in case are separate pins.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, PinRecord> Pins = new System.Collections.Generic.Dictionary<string, PinRecord>(StringComparer.Ordinal);
    }
}
