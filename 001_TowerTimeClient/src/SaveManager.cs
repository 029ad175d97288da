using System;
using System.Collections.Generic;
using System.IO;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// Save slots — multiple towers browsed from the SAVE panel. Each slot is
    /// two files in persistentDataPath/towers/: {id}.json (the world) and
    /// {id}.meta.json (name + timestamp, cheap to list).
    ///
    /// Autosave runs every two minutes, skipped when the tower hasn't
    /// changed, and again silently whenever the app is paused, loses focus
    /// or quits — so worst case a death costs ~2 minutes.
    ///
    /// World writes are atomic (temp file + swap): a bad tick or worse a crash
    /// can cost at most one save interval, never the file. Saving and loading
    /// a slot are failure-safe — the game is never interrupted by a save error.
    /// </summary>
    public sealed class SaveManager : MonoBehaviour
    {
        [Serializable]
        public sealed class SlotMeta
        {
            public string id;
            public string name;
            // top-level so the panel can sort / show without parsing worlds
            public long savedAtUnix;
            public string clock;
            public int star = -1;
            public long funds;
            public int population;

            // Cloud link. Owned by the save, not by Bootstrap: cloud is an
            // action on a save (like duplicate or delete), two towers can never
            // share a binding, and a local world is saveable with no account at
            // all. Empty towerId = not linked to the cloud.
            public string cloudTowerId = "";
            public long cloudRev;
            public string cloudHash = "";
            public bool CloudLinked => !string.IsNullOrEmpty(cloudTowerId);
        }

        Bootstrap _boot;
        SimHost _host;
        string _status = "";

        public string Status => _status;
        public float StatusTime { get; private set; }

        /// <summary>
        /// While true, nothing in SaveManager writes anything — used when the
        /// simulation lives on the server, so a host's local save can never
        /// overwrite the shared tower with locally-ticked (meaningless) state.
        /// </summary>
        public static bool Suspended;

        public event Action<SimWorld> WorldReloaded;

        const string ActiveSlotPref = "tt.activeSlot";
        public string ActiveId { get; private set; }
        public string ActiveName { get; private set; }
        public bool HasActiveSlot => !string.IsNullOrEmpty(ActiveId);

        // Autosave is a toggle in settings (default on)
        const string AutoSavePref = "tt_autosave_enabled";
        public static bool AutoSaveEnabled
        {
            get => PlayerPrefs.GetInt(AutoSavePref, 1) == 1;
            set { PlayerPrefs.SetInt(AutoSavePref, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        const float AutoSaveIntervalSeconds = 120f;
        float _nextAutoSaveTime = -1f;
        int _lastSavedTick = -1;
        bool _quitHooked;

        static string SavesDir => Path.Combine(Application.persistentDataPath, "towers");
        static string WorldPath(string id) => Path.Combine(SavesDir, id + ".json");
        static string MetaPath(string id) => Path.Combine(SavesDir, id + ".meta.json");
        static string LegacyPath => Path.Combine(Application.persistentDataPath, "tower-save.json");

        /// <summary>
        /// Where the native app drops a server pull. It is taken in as a new
        /// slot the next time the saves are listed.
        /// </summary>
        public static string CloudPullPath => Path.Combine(Application.persistentDataPath, "cloudpull.json");

        /// <summary>Called by Bootstrap once the world exists.</summary>
        public void Init(Bootstrap boot, SimHost host)
        {
            _boot = boot;
            _host = host;
            // An id whose meta file is gone or unreadable is dropped here, so the first save after
            // that mints a fresh slot instead of writing under a dead id.
            ActiveId = PlayerPrefs.GetString(ActiveSlotPref, "");
            if (HasActiveSlot)
            {
                var m = ReadMeta(ActiveId);
                if (m == null) { ActiveId = null; ActiveName = null; }
                else ActiveName = m.name;
            }
            // The first timed autosave comes a full interval after Init, and the tick seen now
            // counts as saved, so loading alone never triggers a write.
            _nextAutoSaveTime = Time.unscaledTime + AutoSaveIntervalSeconds;
            _lastSavedTick = CurrentTick();
            // The flag keeps a second Init from adding the quit handler twice, which would save
            // twice on quit.
            if (!_quitHooked)
            {
                Application.wantsToQuit += OnWantsToQuit;
                _quitHooked = true;
            }
        }

        void OnDestroy()
        {
            if (_quitHooked)
            {
                Application.wantsToQuit -= OnWantsToQuit;
                _quitHooked = false;
            }
        }

        int CurrentTick()
        {
            var w = _boot != null ? _boot.World : null;
            return w != null ? w.Time.Tick : -1;
        }

        void Update()
        {
            if (Suspended) return;
            if (!AutoSaveEnabled) return;
            var w = _boot != null ? _boot.World : null;
            if (w == null) return;
            if (Time.unscaledTime < _nextAutoSaveTime) return;
            // An unchanged tick means nothing to write, so the timer is pushed a full interval
            // instead of retrying every frame until the world moves.
            if (w.Time.Tick == _lastSavedTick) { _nextAutoSaveTime = Time.unscaledTime + AutoSaveIntervalSeconds; return; }
            // Never save mid-gesture: a strip drag's first cell exists as a
            // local preview only, and while it's pending the model hasn't
            // launched any people — the save would capture the drag and miss
            // its cells entirely. Same rule for modal drafts (paused world,
            // half-made changes).
            if (BuildPalette.DraggingHandle || BuildPalette.AnyModalOpen) return;
            // … and never while a cloud conflict is unresolved: silently
            // overwriting either version before the player has chosen would
            // throw one of the two away with no chance to look at it.
            if (CloudSync.Instance != null && CloudSync.Instance.ConflictOpen) return;
            AutoSave(false);
            _nextAutoSaveTime = Time.unscaledTime + AutoSaveIntervalSeconds;
        }

        /// <summary>
        /// These hooks can fire back to back, for example focus loss and then pause; the same-tick
        /// guard in AutoSave keeps it to one write.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused) AutoSave(isLifecycle: true); }
        void OnApplicationFocus(bool focused) { if (!focused) AutoSave(isLifecycle: true); }
        /// <summary>
        /// Returning true never blocks the quit, even when the save fails.
        /// </summary>
        bool OnWantsToQuit() { AutoSave(isLifecycle: true); return true; }
        void OnApplicationQuit() => AutoSave(isLifecycle: true);

        /// <summary>
        /// Background save to the active slot (or a fresh one if none is
        /// attached). Lifecycle saves are silent; timed ones report in the
        /// status line.
        /// </summary>
        public void AutoSave(bool isLifecycle)
        {
            if (Suspended) return;
            if (!AutoSaveEnabled) return;
            var w = _boot != null ? _boot.World : null;
            if (w == null) return;
            // Lifecycle saves share this guard, so pause, focus loss and quit in a row write at
            // most once per distinct tick.
            if (w.Time.Tick == _lastSavedTick) return;
            string fallback = string.IsNullOrEmpty(ActiveName) ? "My Tower" : ActiveName;
            // With no active slot this mints a new id, and WriteSlot then makes it active, so
            // later autosaves keep going to that same slot instead of minting more.
            WriteSlot(HasActiveSlot ? ActiveId : NewId(),
                HasActiveSlot ? ActiveName : SanitizeName(fallback),
                auto: true, silent: isLifecycle);
            // Recorded even when WriteSlot returned early or failed, since it catches its own
            // errors; a failed write is not retried until the tick advances.
            _lastSavedTick = w.Time.Tick;
            _nextAutoSaveTime = Time.unscaledTime + AutoSaveIntervalSeconds;
        }

        // --- static catalog (usable without a game instance, e.g. from the menu) ---

        /// <summary>All slots, newest first. Also migrates the legacy single-tower file.</summary>
        public static List<SlotMeta> List()
        {
            EnsureDir();
            // Order matters: legacy and dropped-pull files become slots first, so the
            // cloud-binding migration can pick among them and the listing below includes them.
            MigrateLegacy();
            ImportCloudPull();
            MigrateGlobalCloudBinding();
            var result = new List<SlotMeta>();
            foreach (var file in Directory.GetFiles(SavesDir, "*.meta.json"))
            {
                var m = ReadMetaFile(file);
                // A meta file whose world file is gone is skipped, so a half-deleted pair does not
                // show up as a slot.
                if (m != null && File.Exists(WorldPath(m.id))) result.Add(m);
            }
            // Descending by savedAtUnix, so the newest comes first; slots with equal times keep no
            // guaranteed order.
            result.Sort((a, b) => b.savedAtUnix.CompareTo(a.savedAtUnix));
            return result;
        }

        /// <summary>
        /// True when at least one slot with a world exists, after taking in
        /// any legacy file or dropped cloud pull. Reads files directly so it
        /// works before a SaveManager instance exists.
        /// </summary>
        public static bool AnySaves()
        {
            EnsureDir();
            MigrateLegacy();
            ImportCloudPull();
            MigrateGlobalCloudBinding();
            foreach (var file in Directory.GetFiles(SavesDir, "*.meta.json"))
            {
                var m = ReadMetaFile(file);
                if (m != null && File.Exists(WorldPath(m.id))) return true;
            }
            return false;
        }

        public static SlotMeta ReadMeta(string id)
        {
            return string.IsNullOrEmpty(id) ? null : ReadMetaFile(MetaPath(id));
        }

        public static void DeleteSlot(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            try
            {
                if (File.Exists(WorldPath(id))) File.Delete(WorldPath(id));
                if (File.Exists(MetaPath(id))) File.Delete(MetaPath(id));
                // The remembered active slot is cleared only when it is the one being deleted; the
                // in-memory ActiveId of a running instance is left as it is.
                if (PlayerPrefs.GetString(ActiveSlotPref, "") == id)
                    PlayerPrefs.DeleteKey(ActiveSlotPref);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static void Rename(string id, string newName)
        {
            var m = ReadMeta(id);
            if (m == null) return;
            // Names are trimmed and capped at 40 characters; an empty name becomes "My Tower".
            m.name = SanitizeName(newName);
            WriteMeta(m);
        }

        /// <summary>Create-mode save: overwrites the attached slot (if any) with the current name.</summary>
        public void SaveActive(string fallbackName = "My Tower")
        {
            if (HasActiveSlot)
                WriteSlot(ActiveId, ActiveName);
            else
                SaveAsNew(fallbackName);
        }

        /// <summary>Save as a brand-new slot (also used for the first save of a fresh tower). Returns the new id.</summary>
        public string SaveAsNew(string name)
        {
            string id = NewId();
            WriteSlot(id, SanitizeName(name));
            return id;
        }

        void WriteSlot(string id, string name, bool auto = false, bool silent = false)
        {
            if (Suspended) return;
            try
            {
                var w = _boot != null ? _boot.World : null;
                if (w == null) return;
                EnsureDir();
                // World first (atomic), meta second: a half-written pair just
                // shows a stale name, never a broken slot.
                AtomicWrite(WorldPath(id), w.SaveToJson());
                // Carry the cloud binding through every local save: it's there
                // to say "this file is cloud tower X at revision N", so dropping
                // it on an offline save would brick the next cloud sync.
                var prev = ReadMeta(id);
                WriteMeta(new SlotMeta
                {
                    id = id,
                    name = name,
                    savedAtUnix = NowUnix(),
                    clock = w.Time.Stamp,
                    star = w.Economy.StarLevel,
                    funds = w.Economy.Funds,
                    population = w.People.StarPopulation,
                    cloudTowerId = prev != null ? prev.cloudTowerId : "",
                    cloudRev = prev != null ? prev.cloudRev : 0,
                    cloudHash = prev != null ? prev.cloudHash : "",
                });
                // Runs only after both files are written, so a failed save never leaves a
                // half-made slot marked as active.
                SetActive(id, name);
                if (!silent) SetStatus((auto ? "Auto-saved  " : "Saved \"" + name + "\"  ") + w.Time.Stamp);

                // Cloud: after ANY successful local write, so nothing that went
                // wrong above can have pushed a state the disk doesn't have.
                if (CloudSync.Instance != null) CloudSync.Instance.OnLocalSaved(w, id, name);
            }
            catch (Exception e)
            {
                SetStatus("Save failed: " + e.Message);
                Debug.LogException(e);
            }
        }

        static void AtomicWrite(string path, string contents)
        {
            // A fixed temp name per path: a leftover .tmp from an interrupted write is overwritten
            // by the next one.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            // Delete-then-move: File.Replace is finicky on some platforms
            // (old Android, a locked old file); the gap between the two calls
            // is a few milliseconds of a path that only loads at boot / on a
            // manual Load tap.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>Load a slot into the running game. Returns false if it's missing or fails.</summary>
        public bool LoadSlot(string id)
        {
            try
            {
                string path = WorldPath(id);
                if (!File.Exists(path)) { SetStatus("That tower is missing."); return false; }
                // A parse failure throws before ReplaceWorld, so the running world and the active
                // slot stay unchanged when a load fails.
                var world = SimWorld.LoadFromJson(File.ReadAllText(path),
                    new SimCore.Transit.TransitSystem(), new SimCore.People.PeopleSystem(),
                    new SimCore.Facilities.FacilitySystem(), new SimCore.Economy.EconomySystem(),
                    _boot.FacilitiesJson, _boot.BalanceJson);
                _boot.ReplaceWorld(world);
                // Must follow ReplaceWorld: the host drops its accumulator, pending commands and
                // snapshot, so nothing from the old world is applied to the new one.
                _host.NotifyWorldReplaced();
                WorldReloaded?.Invoke(world);
                var m = ReadMeta(id);
                SetActive(id, m != null ? m.name : "My Tower");
                // Counts the freshly loaded state as saved, so autosave does not write it straight
                // back out before anything changes.
                _lastSavedTick = world.Time.Tick;
                _nextAutoSaveTime = Time.unscaledTime + AutoSaveIntervalSeconds;
                SetStatus("Loaded \"" + ActiveName + "\"  " + world.Time.Stamp);
                return true;
            }
            catch (Exception e)
            {
                SetStatus("Load failed: " + e.Message);
                Debug.LogException(e);
                return false;
            }
        }

        void SetActive(string id, string name)
        {
            ActiveId = id;
            ActiveName = name;
            PlayerPrefs.SetString(ActiveSlotPref, id);
            PlayerPrefs.Save();
        }

        /// <summary>Detach from the saved tower (used when a switch is abandoned); the next SaveAsNew mints a fresh id.</summary>
        public void ClearActive()
        {
            ActiveId = null;
            ActiveName = null;
            PlayerPrefs.DeleteKey(ActiveSlotPref);
            PlayerPrefs.Save();
        }

        // --- helpers ---

        static void EnsureDir()
        {
            if (!Directory.Exists(SavesDir)) Directory.CreateDirectory(SavesDir);
        }

        /// <summary>
        /// Eight hex characters of a GUID, 32 random bits; File.Copy with overwrite in the callers
        /// would replace a colliding slot's world.
        /// </summary>
        static string NewId() => "tower-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string SanitizeName(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "My Tower";
            if (name.Length > 40) name = name.Substring(0, 40);
            return name;
        }

        static SlotMeta ReadMetaFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Any malformed file is caught below and reads as null, so one bad meta file hides
                // only its own slot and never breaks the listing.
                var o = Json.Parse(File.ReadAllText(path)).AsObject();
                var m = new SlotMeta
                {
                    id = o.GetString("id", ""),
                    name = o.GetString("name", "My Tower"),
                    savedAtUnix = o.GetLong("savedAtUnix", 0),
                    clock = o.GetString("clock", ""),
                    star = o.GetInt("star", -1),
                    funds = o.GetLong("funds", 0),
                    population = o.GetInt("population", 0),
                    cloudTowerId = o.GetString("cloudTowerId", ""),
                    cloudRev = o.GetLong("cloudRev", 0),
                    cloudHash = o.GetString("cloudHash", ""),
                };
                // Meta without an id is treated as missing, since every path is built from the id.
                return string.IsNullOrEmpty(m.id) ? null : m;
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        static void WriteMeta(SlotMeta m)
        {
            EnsureDir();
            var o = new JsonObject()
                .Add("id", m.id).Add("name", m.name ?? "")
                .Add("savedAtUnix", m.savedAtUnix).Add("clock", m.clock ?? "")
                .Add("star", m.star).Add("funds", m.funds).Add("population", m.population)
                .Add("cloudTowerId", m.cloudTowerId ?? "")
                .Add("cloudRev", m.cloudRev).Add("cloudHash", m.cloudHash ?? "");
            // Compact JSON; the meta file goes through the same temp-and-swap write as the world.
            AtomicWrite(MetaPath(m.id), o.ToJsonString(false));
        }

        /// <summary>Record (or clear) a slot's cloud binding. Pass empty towerId to unlink.</summary>
        public static void SetCloudBinding(string id, string towerId, long rev, string hash)
        {
            var m = ReadMeta(id);
            if (m == null) return;
            m.cloudTowerId = towerId ?? "";
            m.cloudRev = rev;
            m.cloudHash = hash ?? "";
            WriteMeta(m);
        }

        /// <summary>
        /// Invalidate every slot's cloud binding but keep their contents: used
        /// when the account or account URL differs from the last one this
        /// install was shown, so revisions minted by another server can't be
        /// sent back as an expected revision and 409 against a different tower.
        /// </summary>
        public static void ClearAllCloudBindings()
        {
            // Unlike List, this does not call EnsureDir, so it throws if the saves folder has
            // never been made.
            foreach (var file in Directory.GetFiles(SavesDir, "*.meta.json"))
            {
                var m = ReadMetaFile(file);
                if (m == null || !m.CloudLinked) continue;
                m.cloudTowerId = "";
                m.cloudRev = 0;
                m.cloudHash = "";
                WriteMeta(m);
            }
        }

        /// <summary>The world payload of a slot, for the cloud's push-as-new-tower path. Null if missing.</summary>
        public static string ReadWorldJson(string id)
        {
            try
            {
                string path = WorldPath(id);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>Duplicate a slot with a new id and name. Returns the new id, or null on failure.</summary>
        public static string DuplicateSlot(string id, string newName)
        {
            var src = ReadMeta(id);
            if (src == null || !File.Exists(WorldPath(id))) return null;
            string copyId = NewId();
            // Only the world is copied and the cloud fields are left at their defaults, so the
            // copy starts unlinked; two slots never hold the same binding.
            File.Copy(WorldPath(id), WorldPath(copyId), overwrite: true);
            WriteMeta(new SlotMeta
            {
                id = copyId,
                name = SanitizeName(newName),
                savedAtUnix = NowUnix(),
                clock = src.clock,
                star = src.star,
                funds = src.funds,
                population = src.population
            });
            return copyId;
        }

        /// <summary>
        /// Write a server payload (/tower JSON) into a brand-new save slot,
        /// already bound to its cloud tower. Returns the new slot id.
        /// </summary>
        public static string CreateSlotFromJson(string name, string worldJson, string towerId,
            long rev, string hash, int star, long funds, int population)
        {
            EnsureDir();
            string id = NewId();
            // The world is written before the meta, so a failure here leaves no listed slot, since
            // List skips meta with no world.
            AtomicWrite(WorldPath(id), worldJson);
            WriteMeta(new SlotMeta
            {
                id = id,
                name = SanitizeName(name),
                savedAtUnix = NowUnix(),
                clock = "",
                star = star,
                funds = funds,
                population = population,
                cloudTowerId = towerId ?? "",
                cloudRev = rev,
                cloudHash = hash ?? ""
            });
            return id;
        }

        /// <summary>
        /// Replace a slot's world with a server pull (cloud). The name stays and
        /// the binding is set to exactly what the server said — never inferred.
        /// </summary>
        public static void ReplaceWorldJson(string id, string worldJson, string towerId, long rev,
            string hash, int star, long funds, int population)
        {
            var m = ReadMeta(id);
            if (m == null) return;
            AtomicWrite(WorldPath(id), worldJson);
            m.savedAtUnix = NowUnix();
            // Cleared because the pulled world's clock stamp is not read here; the next local save
            // fills it in.
            m.clock = "";
            m.star = star;
            m.funds = funds;
            m.population = population;
            // A null towerId keeps the current binding, while a null hash clears the stored hash.
            m.cloudTowerId = towerId ?? m.cloudTowerId;
            m.cloudRev = rev;
            m.cloudHash = hash ?? "";
            WriteMeta(m);
        }

        /// <summary>
        /// Carry an older GLOBAL cloud binding (tt_cloud_tower +
        /// tt_cloud_rev, one pair for the whole install) forward into the
        /// slot that owns it, so an upgrade doesn't orphan the tower it
        /// was bound to — and so the global keys stop existing. Runs only
        /// when a global binding remains; after it, bindings are per-slot.
        /// </summary>
        static void MigrateGlobalCloudBinding()
        {
            try
            {
                string towerId = PlayerPrefs.GetString("tt_cloud_tower", "");
                if (towerId.Length == 0) return;
                // Carry the binding to the active slot first; if there isn't
                // one, to the newest slot that has a world — never to
                // meta-only slots, which count as missing saves.
                SlotMeta slot = ReadMeta(PlayerPrefs.GetString(ActiveSlotPref, ""));
                if (slot == null || !File.Exists(WorldPath(slot.id)))
                {
                    slot = null;
                    foreach (var file in Directory.GetFiles(SavesDir, "*.meta.json"))
                    {
                        var m = ReadMetaFile(file);
                        if (m == null || !File.Exists(WorldPath(m.id))) continue;
                        if (slot == null || m.savedAtUnix > slot.savedAtUnix) slot = m;
                    }
                }
                // A slot that is already linked keeps its own binding; the global one is discarded
                // instead of overwriting it.
                if (slot != null && !slot.CloudLinked)
                {
                    long rev = PlayerPrefs.GetInt("tt_cloud_rev", 0);
                    // Handles the revision having been stored as a string instead of an int; a
                    // stored 0 and a missing key read the same.
                    if (rev == 0 && long.TryParse(PlayerPrefs.GetString("tt_cloud_rev", ""), out long r)) rev = r;
                    slot.cloudTowerId = towerId;
                    slot.cloudRev = rev;
                    slot.cloudHash = ""; // re-seeded on the next sync pass
                    WriteMeta(slot);
                    Debug.Log("[TowerTime] migrated cloud binding (tower " + towerId
                        + ", rev " + slot.cloudRev + ") into slot \"" + slot.name + "\"");
                }
                // The two keys are retired whether or not there was a slot to
                // carry them to — leaving them would re-run this every launch.
                PlayerPrefs.DeleteKey("tt_cloud_tower");
                PlayerPrefs.DeleteKey("tt_cloud_rev");
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Older builds stored a single tower at persistentDataPath/tower-save.json.</summary>
        static void MigrateLegacy()
        {
            try
            {
                if (!File.Exists(LegacyPath)) return;
                string id = NewId();
                // Copied, not moved, and the source is deleted only after the meta is written, so
                // a failure in between leaves the legacy file to retry next launch, possibly as a
                // duplicate slot.
                File.Copy(LegacyPath, WorldPath(id), overwrite: true);
                WriteMeta(new SlotMeta { id = id, name = "My Tower", savedAtUnix = NowUnix() });
                File.Delete(LegacyPath);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Take in a tower the native app dropped at CloudPullPath as a new
        /// slot, then remove the dropped file.
        /// </summary>
        static void ImportCloudPull()
        {
            try
            {
                if (!File.Exists(CloudPullPath)) return;
                string id = NewId();
                // Same copy, meta, then delete order as MigrateLegacy; the dropped file is removed
                // only once its slot fully exists.
                File.Copy(CloudPullPath, WorldPath(id), overwrite: true);
                WriteMeta(new SlotMeta { id = id, name = "Cloud Tower", savedAtUnix = NowUnix() });
                File.Delete(CloudPullPath);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        void SetStatus(string s)
        {
            _status = s;
            StatusTime = Time.unscaledTime;
            Debug.Log("[TowerTime] " + s);
        }
    }
}
