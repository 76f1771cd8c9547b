/*
 * Keeps the server's copy of each character of one world on disk and checks every write against
 * that world, its current generation, the character's identity and its revision. Open reads or
 * rebuilds the world's state and always writes it back. Save reads the stored header, copies the
 * replaced file into backups, prunes them and writes the new file. RestoreBackup renumbers a
 * backup and sends it through Save, so it passes the same checks. Archive moves the whole
 * generation aside and bumps the generation number, after which lookups see an empty generation.
 * The instance methods that touch files share one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    // The server's own copy of every character, per world:
    //   <root>/<world uid>/world.txt                       the generation and its decisions
    //   <root>/<world uid>/g<generation>/<account>/<id>/current.cdc
    //   <root>/<world uid>/g<generation>/<account>/<id>/backups/<revision>_<ticks>.cdc
    //   <root>/<world uid>/archive/g<generation>_<stamp>/  a generation put aside by an archive
    // Every file is written to a .tmp first and then renamed, so a complete file is always
    // either the old or the new version.  Saves come from the worker thread, hence the lock.
    internal sealed class CdWorldStore
    {
        /// <summary>
        /// One row of List, filled from a character file's header alone; Online is never set by
        /// List and stays false.
        /// </summary>
        internal sealed class CdCharInfo
        {
            public string Account;
            public long CharacterId;
            public string Name;
            public long Revision;
            public long SavedTicks;
            public int Backups;
            public bool Online;
        }

        /// <summary>
        /// One row of Backups; File is the plain file name that RestoreBackup accepts back.
        /// </summary>
        internal sealed class CdBackupInfo
        {
            public string File;
            public long Revision;
            public long SavedTicks;
            public long Bytes;
        }

        // The newest backups kept per character; the panel lists at most 20.
        internal const int MaxBackups = 20;
        /// <summary>
        /// Written with BinaryWriter.Write(string), so it is length-prefixed; ReadFile refuses any
        /// file that does not start with it.
        /// </summary>
        const string Magic = "UQCD";

        /// <summary>
        /// Monitor locks are reentrant, which lets RestoreBackup call Save and Archive call
        /// SaveState while already holding this lock.
        /// </summary>
        readonly object _lock = new object();
        readonly string _folder;
        internal readonly long WorldUid;
        /// <summary>
        /// The field is readonly but the object is not: Archive changes its members in place, and
        /// SaveState writes whatever they hold at that moment.
        /// </summary>
        internal readonly CdWorldState State;

        internal int Generation { get { return State.Generation; } }

        CdWorldStore(long worldUid, string folder, CdWorldState state)
        {
            WorldUid = worldUid;
            _folder = folder;
            State = state;
        }

        internal static string RootFolder()
        {
            return Path.Combine(Application.persistentDataPath, "UltimateQOL_Characters");
        }

        // A file-system safe, fixed-length folder name for any account string.
        internal static string AccountFolderName(string account)
        {
            // Only the first 16 bytes of the hash are kept, giving 32 hex characters; a null
            // account hashes the same as an empty one.
            return ToHex(Sha256(Encoding.UTF8.GetBytes(account ?? "")), 16);
        }

        internal static byte[] Sha256(byte[] data)
        {
            // Null data hashes as an empty array.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data ?? new byte[0]);
        }

        // The first COUNT bytes as lower-case hex: two digits a byte.
        internal static string ToHex(byte[] data, int count)
        {
            if (data == null) return "";
            // A count larger than the data is clamped, so asking for 16 bytes of a 32-byte hash
            // yields 32 hex digits.
            int n = Math.Min(count, data.Length);
            var sb = new StringBuilder(n * 2);
            for (int i = 0; i < n; i++) sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        // The world's state
        // ---------------------------------------------------------------------

        // Opens (or starts) the store of one world.  A world folder that holds characters but no
        // readable state cannot tell which generation is the right one: an administrator decides.
        internal static CdWorldStore Open(long worldUid)
        {
            // Sixteen hex digits of the uid; a negative uid prints as its two's complement, so -1
            // becomes ffffffffffffffff.
            string folder = Path.Combine(RootFolder(), worldUid.ToString("x16", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "world.txt");
            // An unreadable or incomplete world.txt is handled exactly like a missing one.
            CdWorldState st = File.Exists(file) ? ReadState(file) : null;
            if (st == null)
            {
                st = new CdWorldState();
                // With no g folders, the generation keeps whatever a new CdWorldState starts with
                // and nothing is blocked.
                int found = HighestGeneration(folder);
                if (found > 0)
                {
                    st.Generation = found;
                    // While this is set, Save returns Blocked for every character; Archive clears
                    // it.
                    st.NeedsDecision = true;
                    Plugin.Warn("CharacterData: the stored characters of this world have no readable state; an administrator has to archive or resume them.");
                }
                // A fresh id and creation time even when an old generation number is taken over
                // from the folders.
                st.GenerationId = Guid.NewGuid().ToString("N");
                st.CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            var store = new CdWorldStore(worldUid, folder, st);
            // Written on every open, so a new world gets its world.txt at once and a rebuilt state
            // replaces the unreadable one.
            store.SaveState();
            return store;
        }

        static int HighestGeneration(string folder)
        {
            int best = 0;
            // Only top-level folders: the archive folder does not start with g, and the
            // generations inside it are not searched. "g3" gives 3; a folder like "gx" does not
            // parse and is skipped.
            foreach (string d in Directory.GetDirectories(folder, "g*"))
            {
                int g;
                if (int.TryParse(Path.GetFileName(d).Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out g) && g > best) best = g;
            }
            return best;
        }

        static CdWorldState ReadState(string file)
        {
            try
            {
                var st = new CdWorldState();
                bool any = false;
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped; unknown keys fall
                    // through the switch and are ignored.
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // A Generation value that does not parse throws, and the catch below turns
                        // the whole file into null.
                        case "Generation": st.Generation = int.Parse(v, CultureInfo.InvariantCulture); any = true; break;
                        case "GenerationId": st.GenerationId = v; break;
                        case "CreatedUtc": st.CreatedUtc = v; break;
                        case "NeedsDecision": st.NeedsDecision = v == "1"; break;
                        case "NewOnly": st.NewOnly = v == "1"; break;
                        case "PendingArchive": st.PendingArchive = v; break;
                        case "PolicySnapshot": st.PolicySnapshot = v == "1"; break;
                        case "PendingPolicy": st.PendingPolicy = v == "1"; break;
                    }
                }
                // Only the Generation key is required; without it, or with a value below 1, Open
                // treats the file as unreadable.
                return any && st.Generation >= 1 ? st : null;
            }
            catch { return null; }
        }

        internal void SaveState()
        {
            lock (_lock)
            {
                CdWorldState s = State;
                // One key per line in the same spelling ReadState expects; a null PendingArchive
                // is written as an empty value.
                string text = "Generation=" + s.Generation.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "GenerationId=" + s.GenerationId + "\n"
                    + "CreatedUtc=" + s.CreatedUtc + "\n"
                    + "NeedsDecision=" + (s.NeedsDecision ? "1" : "0") + "\n"
                    + "NewOnly=" + (s.NewOnly ? "1" : "0") + "\n"
                    + "PendingArchive=" + (s.PendingArchive ?? "") + "\n"
                    + "PolicySnapshot=" + (s.PolicySnapshot ? "1" : "0") + "\n"
                    + "PendingPolicy=" + (s.PendingPolicy ? "1" : "0") + "\n";
                ModPaths.WriteSafe(Path.Combine(_folder, "world.txt"), text, new UTF8Encoding(false));
            }
        }

        // Puts the current generation aside and starts an empty one: every character registers
        // again.  Nothing is deleted.
        internal void Archive()
        {
            lock (_lock)
            {
                string gen = GenerationFolder();
                if (Directory.Exists(gen))
                {
                    string archive = Path.Combine(_folder, "archive");
                    Directory.CreateDirectory(archive);
                    // The folder name records the archived generation and the UTC time, for
                    // example archive/g3_ followed by the yyyyMMdd_HHmmss stamp.
                    Directory.Move(gen, Path.Combine(archive, "g" + State.Generation.ToString(CultureInfo.InvariantCulture) + "_"
                        + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)));
                }
                // The new generation's folder is not created here; the first Save creates it.
                // Snapshots still carrying the old number are refused with WrongGeneration.
                State.Generation++;
                State.GenerationId = Guid.NewGuid().ToString("N");
                State.CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                State.NeedsDecision = false;
                State.PendingArchive = "";
                SaveState();
            }
        }

        // ---------------------------------------------------------------------
        // Characters
        // ---------------------------------------------------------------------

        string GenerationFolder()
        {
            return Path.Combine(_folder, "g" + State.Generation.ToString(CultureInfo.InvariantCulture));
        }

        string CharFolder(string account, long characterId)
        {
            // Gives g<generation>/<32-hex account hash>/<16-hex character id>.
            return Path.Combine(Path.Combine(GenerationFolder(), AccountFolderName(account)),
                characterId.ToString("x16", CultureInfo.InvariantCulture));
        }

        // What is stored for one character: None, a Valid copy (in SNAP), or an Inconsistent one
        // (damaged, or belonging to another character), which is never sent out.
        internal CdProbe Probe(string account, long characterId, out CdSnapshot snap)
        {
            snap = null;
            lock (_lock)
            {
                string file = Path.Combine(CharFolder(account, characterId), "current.cdc");
                if (!File.Exists(file)) return CdProbe.None;
                // A full read, so a payload that fails its hash check also makes the copy
                // Inconsistent.
                CdSnapshot s = ReadFile(file, false);
                // A null account is compared as the empty string, matching how WriteFile stores
                // it.
                if (s == null || s.CharacterId != characterId || s.AccountId != (account ?? "") || s.WorldUid != WorldUid)
                    return CdProbe.Inconsistent;
                snap = s;
                return CdProbe.Valid;
            }
        }

        // The characters one account has registered in the current generation.
        internal int CountFor(string account)
        {
            lock (_lock)
            {
                string dir = Path.Combine(GenerationFolder(), AccountFolderName(account));
                if (!Directory.Exists(dir)) return 0;
                int n = 0;
                // Counts folders that hold a current.cdc, whether or not that file is readable.
                foreach (string d in Directory.GetDirectories(dir))
                    if (File.Exists(Path.Combine(d, "current.cdc"))) n++;
                return n;
            }
        }

        // Stores a new version.  Revisions go up by exactly one; the one replaced becomes a backup.
        internal CdSaveResult Save(CdSnapshot snap)
        {
            // These checks need no file access, so they run before taking the lock.
            if (snap == null || snap.Payload == null || snap.Payload.Length == 0) return CdSaveResult.Invalid;
            if (snap.Payload.Length > CdNet.MaxRawBytes) return CdSaveResult.TooLarge;
            lock (_lock)
            {
                // A blocked world refuses saves before anything else is checked.
                if (State.NeedsDecision) return CdSaveResult.Blocked;
                if (snap.WorldUid != WorldUid) return CdSaveResult.WrongWorld;
                if (snap.Generation != State.Generation) return CdSaveResult.WrongGeneration;
                try
                {
                    string dir = CharFolder(snap.AccountId, snap.CharacterId);
                    string file = Path.Combine(dir, "current.cdc");
                    long stored = 0;
                    if (File.Exists(file))
                    {
                        // Only the header is read; if it cannot be read at all, stored stays 0 and
                        // only revision 1 is accepted, while the unreadable file is still copied
                        // into backups.
                        CdSnapshot old = ReadFile(file, true);
                        if (old != null)
                        {
                            if (old.CharacterId != snap.CharacterId || old.AccountId != snap.AccountId) return CdSaveResult.WrongIdentity;
                            stored = old.Revision;
                        }
                    }
                    // With stored revision 5, revision 5 or less is Stale, 7 or more is a Gap and
                    // only 6 is stored; a new character must arrive with revision 1.
                    if (snap.Revision <= stored) return CdSaveResult.StaleRevision;
                    if (snap.Revision > stored + 1) return CdSaveResult.RevisionGap;
                    // The hash is always computed here from the payload, whatever the snapshot
                    // carried in.
                    snap.PayloadHash = Sha256(snap.Payload);
                    Directory.CreateDirectory(dir);
                    if (File.Exists(file))
                    {
                        string backups = Path.Combine(dir, "backups");
                        Directory.CreateDirectory(backups);
                        // The backup is named after the replaced revision, padded to ten digits,
                        // then the UTC ticks; revision 5 gives 0000000005_<ticks>.cdc.
                        File.Copy(file, Path.Combine(backups, stored.ToString("D10", CultureInfo.InvariantCulture) + "_"
                            + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".cdc"), true);
                        // Pruning after the copy keeps the folder at MaxBackups files or fewer.
                        PruneBackups(backups);
                    }
                    // If this write throws, the catch reports IoError; the backup copy has already
                    // been made by then.
                    WriteFile(file, snap);
                    return CdSaveResult.Ok;
                }
                catch (Exception e)
                {
                    Plugin.Warn("CharacterData: could not store '" + snap.DisplayName + "': " + e.Message);
                    return CdSaveResult.IoError;
                }
            }
        }

        static void PruneBackups(string dir)
        {
            // Names start with the zero-padded revision, so the oldest sort first.
            var list = new List<string>(Directory.GetFiles(dir, "*.cdc"));
            // Ordinal order on the padded revision, with the ticks deciding between equal
            // revisions.
            list.Sort(StringComparer.Ordinal);
            // With 23 files, the first 3 (the oldest) are deleted; a file that cannot be deleted
            // is left in place and the failure ignored.
            for (int i = 0; i < list.Count - MaxBackups; i++)
                try { File.Delete(list[i]); } catch { }
        }

        internal List<CdCharInfo> List()
        {
            var result = new List<CdCharInfo>();
            lock (_lock)
            {
                string gen = GenerationFolder();
                if (!Directory.Exists(gen)) return result;
                foreach (string acc in Directory.GetDirectories(gen))
                    foreach (string ch in Directory.GetDirectories(acc))
                    {
                        // Header only, so listing stays cheap; a folder whose current.cdc is
                        // missing or unreadable is left out.
                        CdSnapshot s = ReadFile(Path.Combine(ch, "current.cdc"), true);
                        if (s == null) continue;
                        string b = Path.Combine(ch, "backups");
                        result.Add(new CdCharInfo
                        {
                            Account = s.AccountId, CharacterId = s.CharacterId, Name = s.DisplayName, Revision = s.Revision,
                            SavedTicks = s.SavedUtcTicks, Backups = Directory.Exists(b) ? Directory.GetFiles(b, "*.cdc").Length : 0,
                        });
                    }
            }
            return result;
        }

        // Newest first.
        internal List<CdBackupInfo> Backups(string account, long characterId)
        {
            var result = new List<CdBackupInfo>();
            lock (_lock)
            {
                string dir = Path.Combine(CharFolder(account, characterId), "backups");
                if (!Directory.Exists(dir)) return result;
                var files = new List<string>(Directory.GetFiles(dir, "*.cdc"));
                files.Sort(StringComparer.Ordinal);
                // Ordinal sort then reverse puts the highest revision first.
                files.Reverse();
                foreach (string f in files)
                {
                    // Backups whose header cannot be read are left out of the list.
                    CdSnapshot s = ReadFile(f, true);
                    if (s == null) continue;
                    result.Add(new CdBackupInfo { File = Path.GetFileName(f), Revision = s.Revision, SavedTicks = s.SavedUtcTicks, Bytes = new FileInfo(f).Length });
                }
            }
            return result;
        }

        // Makes a backup the current version again, under the next revision, so the revision
        // order holds and the version it replaces becomes a backup itself.
        internal CdSaveResult RestoreBackup(string account, long characterId, string file)
        {
            lock (_lock)
            {
                string dir = CharFolder(account, characterId);
                // Only a plain file name of this character's backups.
                if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file) return CdSaveResult.Invalid;
                string path = Path.Combine(Path.Combine(dir, "backups"), file);
                // A full read, so a backup whose payload fails its hash is refused as Invalid.
                CdSnapshot b = File.Exists(path) ? ReadFile(path, false) : null;
                if (b == null || b.CharacterId != characterId || b.AccountId != (account ?? "")) return CdSaveResult.Invalid;
                CdSnapshot cur = ReadFile(Path.Combine(dir, "current.cdc"), true);
                // No readable current file gives revision 1; a current revision of 7 gives 8,
                // which passes Save's one-step check.
                b.Revision = (cur != null ? cur.Revision : 0) + 1;
                // Stamped with the current generation so that Save's generation check passes; the
                // world uid is left as the backup holds it and is still checked by Save.
                b.Generation = State.Generation;
                b.SessionId = "restore";
                b.SavedUtcTicks = DateTime.UtcNow.Ticks;
                // Save re-enters the lock and applies all its checks, so a blocked world also
                // blocks restores.
                return Save(b);
            }
        }

        // ---------------------------------------------------------------------
        // The character file: a header, the payload hash and the payload
        // ---------------------------------------------------------------------

        static void WriteFile(string path, CdSnapshot s)
        {
            string tmp = path + ".tmp";
            // WriteThrough and Flush(true) are meant to get the bytes onto disk before the
            // temporary file is published.
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var w = new BinaryWriter(f))
            {
                // The field order here must match ReadFile exactly, since neither side writes
                // field names.
                w.Write(Magic);
                w.Write(s.FormatVersion);
                w.Write(s.WorldUid);
                w.Write(s.CharacterId);
                w.Write(s.AccountId ?? "");
                w.Write(s.SessionId ?? "");
                w.Write(s.DisplayName ?? "");
                w.Write(s.Generation);
                w.Write(s.Revision);
                w.Write(s.SavedUtcTicks);
                // The hash goes out raw with no length prefix; ReadFile reads back exactly 32
                // bytes.
                w.Write(s.PayloadHash);
                w.Write(s.Payload.Length);
                w.Write(s.Payload);
                w.Flush();
                f.Flush(true);
            }
            ModPaths.Publish(tmp, path);
        }

        // Null when the file is missing, cut short or its payload does not match its hash.  With
        // HEADERONLY the payload is skipped (and not checked).
        static CdSnapshot ReadFile(string path, bool headerOnly)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var r = new BinaryReader(f))
                {
                    // Damaged data can also make these reads throw, and the catch below turns that
                    // into null.
                    if (r.ReadString() != Magic) return null;
                    var s = new CdSnapshot();
                    s.FormatVersion = r.ReadInt32();
                    // Only format version 1 is read; any other version gives null.
                    if (s.FormatVersion != 1) return null;
                    s.WorldUid = r.ReadInt64();
                    s.CharacterId = r.ReadInt64();
                    s.AccountId = r.ReadString();
                    s.SessionId = r.ReadString();
                    s.DisplayName = r.ReadString();
                    s.Generation = r.ReadInt32();
                    s.Revision = r.ReadInt64();
                    s.SavedUtcTicks = r.ReadInt64();
                    // ReadBytes returns fewer bytes when the file ends early, which the length
                    // check below catches.
                    s.PayloadHash = r.ReadBytes(32);
                    int len = r.ReadInt32();
                    if (s.PayloadHash.Length != 32 || len <= 0 || len > CdNet.MaxRawBytes) return null;
                    // Header-only reads skip the hash check, so a damaged payload goes unnoticed
                    // here.
                    if (headerOnly) return s;
                    s.Payload = r.ReadBytes(len);
                    if (s.Payload.Length != len) return null;
                    byte[] h = Sha256(s.Payload);
                    // Any byte that differs from the stored hash makes the whole file unreadable.
                    for (int i = 0; i < 32; i++) if (h[i] != s.PayloadHash[i]) return null;
                    return s;
                }
            }
            catch { return null; }
        }
    }
}
