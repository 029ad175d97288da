// Unity tower-cloud client. Pushes the local save together with its FNV
// state hash, pulls cloud towers into local plots, and wraps the account
// and social endpoints. A guest account tied to a device id is created
// automatically; email sign-in and device link codes replace it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using TowerTime.SimCore.Core;

namespace TowerTime.Client
{
    /// <summary>
    /// Drives every network exchange with the tower cloud from one MonoBehaviour. Long operations
    /// run as coroutines, and a single Busy flag keeps push, pull, auth, link, publish, conflict
    /// resolution and account deletion from overlapping. Session tokens, device id and account
    /// details live in PlayerPrefs. Per-slot tower binding, rev and hash are read and written
    /// through SaveManager.
    /// </summary>
    public sealed class CloudSync : MonoBehaviour
    {
        /// <summary>
        /// Session keys written by StoreCreds and removed by SignOut and DeleteAccount. SignedIn
        /// only looks at whether the access token is non-empty.
        /// </summary>
        const string KeyAccess = "tt_cloud_access";
        const string KeyRefresh = "tt_cloud_refresh";
        const string KeyAccount = "tt_cloud_account";
        const string KeyEmail = "tt_cloud_email";
        const string KeyUsername = "tt_cloud_username";
        const string KeyFeedSeen = "tt_feed_seen_at";
        /// <summary>
        /// Written only after a publish that returned a non-empty snapshot id.
        /// </summary>
        const string KeyLastPubId = "tt_last_pub_id";   // last published snapshot id
        const string KeyLastPubTitle = "tt_last_pub_title"; // its title
        /// <summary>
        /// These two keys are never read here; DeleteAccountRoutine only deletes them.
        /// </summary>
        const string LegacyKeyTower = "tt_cloud_tower";
        const string LegacyKeyRev = "tt_cloud_rev";

        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points at this component.
        /// </summary>
        public static CloudSync Instance { get; private set; }
        /// <summary>
        /// Last status line and the unscaled time it was set, both updated only through SetStatus.
        /// </summary>
        public string Status { get; private set; } = "";
        public float StatusTime { get; private set; }
        /// <summary>
        /// Shared lock for the long coroutines. Each sets it true before its first yield and false
        /// before it ends. Public entry points check it and either queue the work (OnLocalSaved) or
        /// answer the callback with a failure at once.
        /// </summary>
        public bool Busy { get; private set; }
        /// <summary>
        /// Separate guard for tower listing, independent of Busy, so a listing can run alongside a
        /// push or an auth.
        /// </summary>
        bool _fetchingTowers;

        // Most recent save attempt that arrived while a push/pull was in
        // flight. Only the last one requested is kept; it runs as soon as
        // the pipeline is free.
        SimWorld _pendingWorld;
        /// <summary>
        /// Companions of _pendingWorld. All three are set together and cleared together.
        /// </summary>
        string _pendingSlotId, _pendingSlotName;
        /// <summary>
        /// Used by an explicit pull and by Keep Cloud, so a save queued before the pull can't push
        /// the old state over the freshly written blob.
        /// </summary>
        void ClearPendingPush() { _pendingWorld = null; _pendingSlotId = null; _pendingSlotName = null; }
        /// <summary>
        /// Runs the queued save, if any, once Busy is false; it is called at the end of pushes,
        /// email auth and publishes. The fields are cleared before OnLocalSaved so that call can
        /// queue again. Example: a save for slot A waits while the player switches to slot B; the
        /// active id no longer matches A, so the queued save is dropped.
        /// </summary>
        void DrainPendingPush()
        {
            if (_pendingWorld == null || Busy) return;
            var w = _pendingWorld; var sid = _pendingSlotId; var sn = _pendingSlotName;
            _pendingWorld = null; _pendingSlotId = null; _pendingSlotName = null;
            var sm = FindObjectOfType<SaveManager>();
            // If no SaveManager is found the queued save still runs.
            if (sm != null && sm.ActiveId != sid) return; // selection changed
            OnLocalSaved(w, sid, sn);
        }

        // ---- config persisted in PlayerPrefs ----
        public bool Enabled
        {
            // Stored as 0/1; the constant is declared just below, which C# allows.
            get => PlayerPrefs.GetInt(KeyEnabled, 0) == 1;
            set { PlayerPrefs.SetInt(KeyEnabled, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// True only while a non-empty access token is stored. Handlers that get a 401 delete the
        /// token, so the next operation runs guest auth first.
        /// </summary>
        public bool SignedIn => PlayerPrefs.GetString(KeyAccess, "").Length > 0;
        const string KeyEnabled = "tt_cloud_enabled";
        const string KeyDevice = "tt_device_id";
        const string KeyUrl = "tt_cloud_url";
        const string DefaultUrl = "https://api.skyline-game.example";
        public string ServerUrl
        {
            get => PlayerPrefs.GetString(KeyUrl, DefaultUrl).TrimEnd('/');
            // Null or empty input restores DefaultUrl rather than storing an empty URL.
            set { PlayerPrefs.SetString(KeyUrl, string.IsNullOrEmpty(value) ? DefaultUrl : value); PlayerPrefs.Save(); }
        }

        // ---- lifecycle ----
        void Awake() { Instance = this; }
        /// <summary>
        /// Guard so a second, later-destroyed component doesn't clear the live instance.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// Called by SaveManager after every local save (autosave / explicit):
        /// when enabled, push the same profile the local save just wrote.
        public void OnLocalSaved(SimWorld world, string slotId, string slotName)
        {
            // Silently ignored when sync is off, the world is null or there is no slot id.
            if (!Enabled || world == null || string.IsNullOrEmpty(slotId)) return;
            // Saves made while the conflict dialog is open are dropped, not queued.
            if (_conflict != null) return; // pick a version first; never race the conflict dialog
            if (Busy)
            {
                // Only the most recent save matters (latest wins), so keep
                // just it; DrainPendingPush runs it the moment the in-flight
                // op finishes.
                _pendingWorld = world;
                _pendingSlotId = slotId;
                _pendingSlotName = slotName;
                return;
            }
            // Not busy: push straight away.
            StartCoroutine(PushRoutine(world, slotId, slotName));
        }

        IEnumerator PushRoutine(SimWorld world, string slotId, string slotName)
        {
            // Set before the first yield so a save arriving during this push goes to the pending
            // queue.
            Busy = true;
            // A sign-out while the push is in flight gives a new device id; the push then binds
            // nothing to the old account's tower.
            var device = DeviceId();
            SetStatus("cloud: pushing…");
            var save = world.SaveToJson();
            // FNV-64 of the exact save JSON, written as 16 lowercase hex digits. It is compared
            // with the server head hash on 412 and with the slot's recorded hash in
            // PullSlotRoutine.
            var hash = Fnv.Hash64(save).ToString("x16");
            // Summary fields sent next to the full save.
            var envelope = new JsonObject()
                .Add("tick", world.Tick)
                .Add("star", world.Economy.StarLevel)
                .Add("population", world.People.StarPopulation)
                .Add("funds", world.Economy.Funds)
                .Add("stateHash", hash);

            // No token: run guest auth first. Failure ends the push but still drains the queue,
            // which may start another attempt.
            if (!SignedIn)
            {
                bool okAuth = false;
                yield return AuthRoutine(r => okAuth = r);
                if (!okAuth) { Busy = false; DrainPendingPush(); yield break; }
            }

            // tower id + parent rev come from the slot itself so multiple
            // plots each sync independently. No server tower yet ->
            // create one now and bind it.
            var meta = SaveManager.ReadMeta(slotId);
            // The slot's metadata is gone, so there is nothing to bind.
            if (meta == null) { Busy = false; DrainPendingPush(); yield break; }
            // ifMatch is the rev this slot last synced to. The server must still be at that rev
            // for the PUT to succeed.
            var tower = meta.cloudTowerId; var ifMatch = meta.cloudRev;
            if (string.IsNullOrEmpty(tower))
            {
                var b = new JsonObject().Add("name",
                    string.IsNullOrEmpty(slotName) ? "My Tower" : slotName);
                // A C# 8 using declaration, so the request is disposed when this if block ends.
                using var req = JsonPost(ServerUrl + "/v1/towers", b.ToJsonString(), true);
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success || !(TryParseObject(req.downloadHandler.text) is JsonObject j))
                { SetStatus("cloud: tower create failed (" + Short(req) + ")"); Busy = false; DrainPendingPush(); yield break; }
                // The device id changed during the request (a sign-out), so the new tower is not
                // bound to the slot.
                if (DeviceId() != device) { Busy = false; DrainPendingPush(); yield break; }
                tower = j.GetString("towerId", "");
                // Bound at rev 0 with an empty hash before any save exists. If the PUT below
                // fails, the slot stays linked and the next push starts from rev 0.
                SaveManager.SetCloudBinding(slotId, tower, 0, "");
                ifMatch = 0;
            }
            // Built once and reused for the optional second PUT.
            var sendBody = new JsonObject().Add("envelope", envelope).Add("save", save).ToJsonString();
            // At most two passes. Only the own-echo resync reaches continue; every other outcome
            // hits the break after the using block.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                using (var req = JsonPut(ServerUrl + "/v1/towers/" + tower + "/saves", sendBody))
                {
                // Quoted, ETag style: rev 7 is sent as If-Match: "7".
                req.SetRequestHeader("If-Match", "\"" + ifMatch + "\"");
                yield return req.SendWebRequest();
                // Signed out while in flight: stop without touching the slot binding.
                if (DeviceId() != device) break;
                if (req.responseCode == 200 && TryParseObject(req.downloadHandler.text) is JsonObject j)
                {
                    // The new rev and this push's hash become the slot's sync point for later 412
                    // checks and pulls.
                    var newRev = j.GetLong("rev", 0);
                    SaveManager.SetCloudBinding(slotId, tower, newRev, hash);
                    SetStatus("cloud: saved \"" + slotName + "\" (rev " + newRev + ")");
                }
                else if (req.responseCode == 412)
                {
                    // Fallback guess used when the 412 body carries no head object.
                    var serverRev = ifMatch + 1;
                    var serverHash = ""; var authorDevice = "";
                    try
                    {
                        // The optional "head" object of the 412 body describes what the server
                        // currently holds.
                        var head = Json.Parse(req.downloadHandler.text).AsObject().GetObject("head");
                        if (head != null)
                        {
                            serverRev = head.GetLong("rev", 0);
                            serverHash = head.GetString("stateHash", "");
                            authorDevice = head.GetString("deviceId", "");
                        }
                    }
                    catch (Exception) { /* no head in body */ }
                    // Same state the cloud already has → benign; adopt silently.
                    if (serverHash.Length > 0 && serverHash == hash)
                    {
                        SaveManager.SetCloudBinding(slotId, tower, serverRev, hash);
                        SetStatus("cloud: already up to date (rev " + serverRev + ")");
                        break;
                    }
                    // This device's own previous save sitting under a stale
                    // rev — not a second device. One silent resync retry,
                    // no confirmation prompt.
                    bool ownEcho = (authorDevice.Length > 0 && authorDevice == DeviceId())
                                || (serverHash.Length > 0 && meta.cloudHash.Length > 0
                                    && serverHash == meta.cloudHash);
                    // Only on the first pass. A second 412 falls through to the conflict dialog.
                    if (ownEcho && attempt == 0)
                    {
                        SetStatus("cloud: resyncing rev…");
                        // Example: the slot thinks rev 5, the server head is rev 6 from this
                        // device; the loop re-sends with If-Match "6".
                        ifMatch = serverRev;
                        continue;
                    }
                    // Keeps everything needed to finish either choice later. While it is set,
                    // OnLocalSaved ignores saves and OnGUI shows the dialog.
                    _conflict = new Conflict
                    {
                        SlotId = slotId, SlotName = slotName, TowerId = tower,
                        SaveJson = save, EnvelopeJson = envelope.ToJsonString(),
                        Hash = hash, ServerRev = serverRev,
                    };
                    SetStatus("cloud conflict on \"" + slotName + "\" — choose which to keep");
                }
                else if (req.responseCode == 401)
                { PlayerPrefs.DeleteKey(KeyAccess); SetStatus("cloud: signed out, will retry next save"); }
                else SetStatus("cloud push failed (" + Short(req) + ")");
                } // using req
                // Reached by every outcome except the own-echo retry.
                break;
            }
            // Cleared on every path out of the loop, then any queued save runs.
            Busy = false;
            DrainPendingPush();
        }

        // ---- auth: "Enable Cloud Save" button & startup reconnect ----
        public void EnableAndAuth()
        {
            // Persisted even when busy; in that case auth waits for a later operation that checks
            // SignedIn.
            Enabled = true;
            if (!Busy) StartCoroutine(EnableRoutine());
        }

        IEnumerator EnableRoutine()
        {
            Busy = true;
            bool ok = false;
            // Success just stores credentials; status shows "cloud ready".
            yield return AuthRoutine(r => ok = r);
            if (ok) SetStatus("cloud ready");
            // Busy is cleared before RefreshTowers, which uses its own guard.
            Busy = false;
            if (ok) RefreshTowers();
        }

        // Shared by first-time (re)enable and silent re-auth: hits
        // POST /v1/auth/guest and stashes the session. callback(ok).
        IEnumerator AuthRoutine(Action<bool> done)
        {
            // Guest session keyed only by this device's id.
            var body = new JsonObject().Add("deviceId", DeviceId()).ToJsonString();
            using (var req = JsonPost(ServerUrl + "/v1/auth/guest", body, false))
            {
                yield return req.SendWebRequest();
                // Needs both a transport success and a body that parses to a JSON object;
                // otherwise done(false).
                if (req.result != UnityWebRequest.Result.Success || !(TryParseObject(req.downloadHandler.text) is JsonObject creds))
                { SetStatus("cloud offline (" + Short(req) + ")"); done(false); yield break; }
                // Credentials are stored before done(true), so the caller's next request already
                // carries the new token.
                StoreCreds(creds);
                done(true);
            }
        }

        /// <summary>
        /// Created lazily as a 32-hex-character GUID ("N" format, no hyphens) and persisted.
        /// SignOut replaces it and DeleteAccount deletes it, so the next call mints a fresh one.
        /// </summary>
        static string DeviceId()
        {
            if (!PlayerPrefs.HasKey(KeyDevice))
            {
                PlayerPrefs.SetString(KeyDevice, Guid.NewGuid().ToString("N"));
                PlayerPrefs.Save();
            }
            return PlayerPrefs.GetString(KeyDevice);
        }

        /// <summary>
        /// Missing fields are stored as "". An absent accessToken therefore leaves SignedIn false.
        /// </summary>
        static void StoreCreds(JsonObject auth)
        {
            PlayerPrefs.SetString(KeyAccess, auth.GetString("accessToken", ""));
            PlayerPrefs.SetString(KeyRefresh, auth.GetString("refreshToken", ""));
            PlayerPrefs.SetString(KeyAccount, auth.GetString("accountId", ""));
            PlayerPrefs.Save();
        }

        // ---- cross-device linking ----
        //
        // MintLinkCode: a signed-in device asks the server for a short
        // one-time code that the player types in on their other device.
        // done(code, ttlSeconds), or (null, 0) on failure.
        public void MintLinkCode(Action<string, long> done)
        {
            // When busy the callback gets (null, 0) at once.
            if (!Busy) StartCoroutine(MintRoutine(done));
            else done(null, 0);
        }

        IEnumerator MintRoutine(Action<string, long> done)
        {
            // Makes sure a session exists before asking for a code.
            Busy = true;
            if (!SignedIn)
            {
                bool ok = false;
                yield return AuthRoutine(r => ok = r);
                if (!ok) { Busy = false; done(null, 0); yield break; }
            }
            using (var req = JsonPost(ServerUrl + "/v1/link/code", "{}", true))
            {
                yield return req.SendWebRequest();
                // Cleared as soon as the response arrives, before the body is parsed.
                Busy = false;
                if (req.result != UnityWebRequest.Result.Success)
                { SetStatus("cloud: couldn't mint a code (" + Short(req) + ")"); done(null, 0); yield break; }
                var j = Json.Parse(req.downloadHandler.text).AsObject();
                // The ttl falls back to 600 seconds when the response omits it.
                done(j.GetString("code", ""), j.GetLong("ttlSeconds", 600));
            }
        }

        /// Consume a one-time link code on this device. The returned
        /// credentials replace this device's current session. done(ok).
        public void LinkWithCode(string code, Action<bool> done)
        {
            // When busy, done(false) fires at once.
            if (!Busy) StartCoroutine(LinkRoutine(code, done));
            else done(false);
        }

        IEnumerator LinkRoutine(string code, Action<bool> done)
        {
            Busy = true;
            SetStatus("cloud: linking…");
            // A null code becomes "" and whitespace is trimmed before sending.
            var body = new JsonObject().Add("code", (code ?? "").Trim()).Add("deviceId", DeviceId());
            using (var req = JsonPost(ServerUrl + "/v1/auth/link", body.ToJsonString(), false))
            {
                yield return req.SendWebRequest();
                Busy = false;
                // Anything but 200 fails. 429 gets a wait message, another positive code a
                // bad-code message, and code 0 (no response) the offline message.
                if (req.responseCode != 200)
                {
                    SetStatus(req.responseCode == 429
                        ? "too many tries — wait a few minutes"
                        : req.responseCode > 0 ? "that code didn't work — check it and try again" : "cloud offline (" + Short(req) + ")");
                    done(false); yield break;
                }
                // The returned credentials overwrite the session; the device id stays the same.
                StoreCreds(Json.Parse(req.downloadHandler.text).AsObject());
                Enabled = true;
                // Cleared so the UI stops listing the previous account's towers until
                // RefreshTowers replaces them.
                CloudTowers = null; // re-list the linked account's towers
                SetStatus("device linked — your towers are syncing");
                done(true);
                RefreshTowers();
            }
        }

        // ---- account (email/password) ----

        /// The signed-in account's email + username, cached locally and
        /// refreshed from GET /v1/me.
        public string AccountEmail
        {
            // Cached in PlayerPrefs; only this class writes it, and null is stored as "".
            get => PlayerPrefs.GetString(KeyEmail, "");
            private set { PlayerPrefs.SetString(KeyEmail, value ?? ""); PlayerPrefs.Save(); }
        }
        public string AccountUsername
        {
            get => PlayerPrefs.GetString(KeyUsername, "");
            private set { PlayerPrefs.SetString(KeyUsername, value ?? ""); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// In memory only, so each launch fetches /v1/me at most once through EnsureMe unless
        /// something resets it.
        /// </summary>
        public bool MeKnown { get; private set; }

        public void EnsureMe()
        {
            // Fire-and-forget refresh with no callback.
            if (!MeKnown) FetchMe(null);
        }

        public void FetchMe(Action<bool> done)
        {
            // Sync disabled or a fetch already running: answer false at once. The flag is cleared
            // inside the response callback.
            if (!Enabled || _fetchingMe) { done?.Invoke(false); return; }
            _fetchingMe = true;
            StartCoroutine(SocialRequest("GET", "/v1/me", null, (status, body) =>
            {
                _fetchingMe = false;
                // A non-200 reply or an unparsable body leaves the cached values and MeKnown as
                // they were.
                var j = status == 200 ? TryParseObject(body) : null;
                if (j != null)
                {
                    AccountEmail = j.GetString("email", "");
                    AccountUsername = j.GetString("username", "");
                    EmailVerified = j.GetBool("emailVerified", false);
                    HasPassword = j.GetBool("hasPassword", false);
                    MeKnown = true;
                }
                done?.Invoke(j != null);
            }));
        }
        /// <summary>
        /// Re-entry guard for FetchMe.
        /// </summary>
        bool _fetchingMe;

        /// True once /v1/me reports the account's email as verified.
        public bool EmailVerified { get; private set; }
        /// True when the account has a password set.
        public bool HasPassword { get; private set; }

        /// Create a new email account (POST /v1/auth/register). On success the
        /// server returns the new account's tokens and the session switches
        /// to it. done(status, error): error text on failure, null on success.
        public void RegisterWithEmail(string email, string password, string username, Action<long, string> done)
        {
            // Busy is reported as status 0 with error "busy". Status 0 also means a network error
            // elsewhere.
            if (!Busy) StartCoroutine(EmailAuthRoutine(true, email, password, username, done));
            else done(0, "busy");
        }

        public void SignInWithEmail(string email, string password, Action<long, string> done)
        {
            if (!Busy) StartCoroutine(EmailAuthRoutine(false, email, password, null, done));
            else done(0, "busy");
        }

        /// <summary>
        /// Shared by register and login. They differ only in endpoint, status text and the optional
        /// username field.
        /// </summary>
        IEnumerator EmailAuthRoutine(bool register, string email, string password, string username,
                                     Action<long, string> done)
        {
            Busy = true;
            SetStatus(register ? "cloud: creating account…" : "cloud: signing in…");
            var body = new JsonObject().Add("email", (email ?? "").Trim()).Add("password", password ?? "")
                        .Add("deviceId", DeviceId());
            // Username is sent only on register and only when non-empty.
            if (register && !string.IsNullOrEmpty(username)) body.Add("username", username);
            using (var req = JsonPost(ServerUrl + (register ? "/v1/auth/register" : "/v1/auth/login"),
                        body.ToJsonString(), false))
            {
                yield return req.SendWebRequest();
                Busy = false;
                // Only 200 counts as success.
                if (req.responseCode == 200)
                {
                    StoreCreds(Json.Parse(req.downloadHandler.text).AsObject());
                    Enabled = true;
                    // Cached from the typed input; the FetchMe below replaces it with the server's
                    // values.
                    AccountEmail = (email ?? "").Trim();
                    MeKnown = false; // refresh username from the server
                    CloudTowers = null; // different account -> re-list its towers
                    SetStatus(register ? "account created — your towers now sync to it"
                                       : "signed in — this device now syncs as " + AccountEmail);
                    done(200, null);
                    RefreshTowers();
                    FetchMe(null);
                }
                else
                {
                    // Error text comes from the body's "error" field when the server answered;
                    // there is no text when no response arrived.
                    string err = req.responseCode > 0 ? TryParseObject(req.downloadHandler.text)?.GetString("error", "") : null;
                    if (req.responseCode <= 0) SetStatus("cloud offline (" + Short(req) + ")");
                    // An empty error string is passed as null, so callers fall back to the status
                    // code.
                    done(req.responseCode, string.IsNullOrEmpty(err) ? null : err);
                }
            }
            // Runs after both success and failure.
            DrainPendingPush(); // a save that arrived while auth was in flight runs now
        }

        /// Send a password-reset email. done(true) when the server answered 2xx.
        public void ForgotPassword(string email, Action<bool> done)
        {
            // Doesn't check Busy or SignedIn, and the request carries no Authorization header.
            StartCoroutine(ForgotRoutine(email, done));
        }

        IEnumerator ForgotRoutine(string email, Action<bool> done)
        {
            var body = new JsonObject().Add("email", (email ?? "").Trim());
            using (var req = JsonPost(ServerUrl + "/v1/auth/password/forgot", body.ToJsonString(), false))
            {
                yield return req.SendWebRequest();
                // Any 2xx counts as sent.
                done(req.responseCode >= 200 && req.responseCode < 300);
            }
        }

        /// PATCH /v1/me/password — set or change the password.
        /// done(status): 200 ok, 0 network error.
        public void ChangePassword(string current, string next, Action<long> done)
        {
            // Null inputs are sent as empty strings.
            var body = new JsonObject().Add("currentPassword", current ?? "").Add("newPassword", next ?? "");
            StartCoroutine(SocialRequest("PATCH", "/v1/me/password", body.ToJsonString(),
                (status, _) => { if (status == 200) { HasPassword = true; SetStatus("password updated"); } done(status); }));
        }

        /// PATCH /v1/me — claim/change the public username. done(status):
        /// 200 ok, 0 network error.
        public void SetUsername(string username, Action<long> done)
        {
            // A null username is sent as "".
            var body = new JsonObject().Add("username", username ?? "");
            StartCoroutine(SocialRequest("PATCH", "/v1/me", body.ToJsonString(), (status, _) =>
            {
                // Caches the new name and marks the account info as known.
                if (status == 200) { AccountUsername = username; MeKnown = true;
                    SetStatus("username set — you're \"" + username + "\" on the leaderboard"); }
                done(status);
            }));
        }

        /// Return this device to an anonymous guest session. Towers stay on
        /// the server, untouched.
        public void SignOut()
        {
            // KeyEnabled and KeyFeedSeen are kept, so sync stays on and the next operation signs
            // in as a new guest.
            foreach (var k in new[] { KeyAccess, KeyRefresh, KeyAccount, KeyEmail, KeyUsername, KeyLastPubId, KeyLastPubTitle })
                PlayerPrefs.DeleteKey(k);
            // Fresh guest: brand-new device id and no credentials — the next
            // auth mints a new guest.
            PlayerPrefs.SetString(KeyDevice, Guid.NewGuid().ToString("N"));
            PlayerPrefs.Save();
            // Slot bindings belong to the signed-out account.
            SaveManager.ClearAllCloudBindings();
            CloudTowers = null;
            // A conflict dialog open for the old account's tower closes with it.
            _conflict = null;
            // Account flags go back to unknown.
            MeKnown = false; EmailVerified = false; HasPassword = false;
            SetStatus("signed out — this device now plays as a fresh guest");
        }

        // ---- towers list ----

        public sealed class CloudTowerInfo
        {
            /// <summary>
            /// One entry from GET /v1/towers. HeadRev is the server's latest rev for that tower.
            /// </summary>
            public string Id;
            public string Name;
            public long HeadRev;
        }
        /// <summary>
        /// Null means not fetched or invalidated, which the UI can tell apart from an empty
        /// account.
        /// </summary>
        public List<CloudTowerInfo> CloudTowers { get; private set; }

        public void RefreshTowers()
        {
            // Skipped when sync is off or a listing is already running.
            if (!Enabled || _fetchingTowers) return;
            StartCoroutine(TowersRoutine());
        }

        IEnumerator TowersRoutine()
        {
            _fetchingTowers = true;
            if (!SignedIn)
            {
                bool ok = false;
                yield return AuthRoutine(r => ok = r);
                if (!ok) { _fetchingTowers = false; yield break; }
            }
            // A second pass happens only after a 401 followed by a successful re-auth.
            int attempt = 0;
            while (attempt < 2)
            {
                using (var req = JsonGet(ServerUrl + "/v1/towers"))
                {
                    yield return req.SendWebRequest();
                    // First 401: drop the token, get a new guest session and try once more.
                    if (req.responseCode == 401 && attempt == 0)
                    {
                        PlayerPrefs.DeleteKey(KeyAccess);
                        bool ok = false;
                        yield return AuthRoutine(r => ok = r);
                        if (ok) { attempt++; continue; }
                        break;
                    }
                    // Any other failure leaves the old list untouched.
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        var list = new List<CloudTowerInfo>();
                        try
                        {
                            var arr = Json.Parse(req.downloadHandler.text).AsArray();
                            for (int i = 0; i < arr.Count; i++)
                            {
                                var o = arr[i].AsObject();
                                list.Add(new CloudTowerInfo
                                {
                                    Id = o.GetString("id", ""),
                                    Name = o.GetString("name", ""),
                                    HeadRev = o.GetLong("headRev", 0),
                                });
                            }
                            // Replaced only after the whole array parsed; a parse exception is
                            // logged and the old list is kept.
                            CloudTowers = list;
                        }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                    break;
                }
            }
            // Cleared on every exit path of the coroutine.
            _fetchingTowers = false;
        }

        /// The cloud head rev of a cloud-linked slot, or -1 if unknown
        /// (not fetched yet / not linked).
        public long CloudHeadRev(SaveManager.SlotMeta slot)
        {
            // -1 covers: no list yet, no slot, or the slot isn't linked.
            if (CloudTowers == null || slot == null || !slot.CloudLinked) return -1;
            for (int i = 0; i < CloudTowers.Count; i++)
                if (CloudTowers[i].Id == slot.cloudTowerId) return CloudTowers[i].HeadRev;
            return -1;
        }

        // ---- pull a cloud plot onto this device, or put a cloud tower
        // into its own fresh plot ----

        public void PullSlot(string slotId, Action<bool> done)
        {
            // When busy, done(false) fires at once.
            if (!Busy) StartCoroutine(PullSlotRoutine(slotId, done));
            else done(false);
        }

        // GET head + blob -> if the local save's hash differs from the slot's
        // last synced one, back up the local plot as "<name> (backup)" first
        // (never a silent overwrite) -> write into the SAME slot id.
        IEnumerator PullSlotRoutine(string slotId, Action<bool> done)
        {
            // The pull holds the shared lock for its whole run.
            Busy = true;
            ClearPendingPush(); // an explicit pull supersedes any queued auto-save
            SetStatus("cloud: pulling…");
            // Only cloud-linked slots can be pulled.
            var meta = SaveManager.ReadMeta(slotId);
            if (meta == null || !meta.CloudLinked) { Busy = false; done(false); yield break; }
            JsonObject head = null; string blob = null;
            // FetchHeadAndBlob sets its own status on failure, so this routine only stops.
            yield return FetchHeadAndBlob(meta.cloudTowerId, (h, b) => { head = h; blob = b; });
            if (head == null || blob == null) { Busy = false; done(false); yield break; }

            var localJson = SaveManager.ReadWorldJson(slotId);
            // Local work since the last sync is assumed when there is no recorded hash, no local
            // save, or the local hash differs. Example: recorded hash H, more play since then →
            // different hash → backup made.
            bool differs = string.IsNullOrEmpty(meta.cloudHash)
                        || localJson == null
                        || Fnv.Hash64(localJson).ToString("x16") != meta.cloudHash;
            if (differs)
                SaveManager.DuplicateSlot(slotId, meta.name + " (backup)");
            // Writes the cloud blob into the same slot id. The slot's sync point becomes the
            // head's rev and hash; missing fields default (star -1, funds 0, population 0).
            SaveManager.ReplaceWorldJson(slotId, blob, meta.cloudTowerId, head.GetLong("rev", 0),
                head.GetString("stateHash", ""), head.GetInt("star", -1),
                head.GetLong("funds", 0), head.GetInt("population", 0));
            SetStatus(differs
                ? "cloud: pulled \"" + meta.name + "\" (local copy kept as backup)"
                : "cloud: pulled \"" + meta.name + "\" (rev " + head.GetLong("rev", 0) + ")");
            // Busy is released before the success callback.
            Busy = false;
            done(true);
        }

        /// Download a cloud tower into a BRAND-NEW local plot linked to it —
        /// never overwrites an existing local plot. done(id of the new plot)
        /// or null on failure.
        public void DownloadTower(string towerId, string name, Action<string> done)
        {
            // When busy, done(null) fires at once.
            if (!Busy) StartCoroutine(DownloadRoutine(towerId, name, done));
            else done(null);
        }

        IEnumerator DownloadRoutine(string towerId, string name, Action<string> done)
        {
            Busy = true;
            SetStatus("cloud: downloading \"" + name + "\"…");
            JsonObject head = null; string blob = null;
            yield return FetchHeadAndBlob(towerId, (h, b) => { head = h; blob = b; });
            // Released as soon as both downloads finish; slot creation is local.
            Busy = false;
            if (head == null || blob == null) { done(null); yield break; }
            // Always a new slot, bound to the tower at the head's rev and hash.
            var newId = SaveManager.CreateSlotFromJson(name, blob, towerId,
                head.GetLong("rev", 0), head.GetString("stateHash", ""), head.GetInt("star", -1),
                head.GetLong("funds", 0), head.GetInt("population", 0));
            SetStatus("cloud: downloaded \"" + name + "\"");
            done(newId);
        }

        // GET head -> GET head/blob. callback(head meta object, blob text)
        // or both null on failure.
        IEnumerator FetchHeadAndBlob(string towerId, Action<JsonObject, string> done)
        {
            // Two sequential GETs: head metadata, then the blob. Each failure path sets a status
            // and returns (null, null).
            using (var req = JsonGet(ServerUrl + "/v1/towers/" + towerId + "/saves/head"))
            {
                yield return req.SendWebRequest();
                // A 404 on the head is reported as "nothing saved yet".
                if (req.responseCode == 404) { SetStatus("cloud: nothing saved yet"); done(null, null); yield break; }
                // The head must parse to a JSON object.
                if (req.result != UnityWebRequest.Result.Success || !(TryParseObject(req.downloadHandler.text) is JsonObject head))
                { SetStatus("cloud offline (" + Short(req) + ")"); done(null, null); yield break; }
                // Using declaration: disposed when the enclosing block ends.
                using var blobReq = JsonGet(ServerUrl + "/v1/towers/" + towerId + "/saves/head/blob");
                yield return blobReq.SendWebRequest();
                if (blobReq.result != UnityWebRequest.Result.Success)
                { SetStatus("cloud pull failed (" + Short(blobReq) + ")"); done(null, null); yield break; }
                // The blob is passed on as raw text, not parsed.
                done(head, blobReq.downloadHandler.text);
            }
        }

        // ---- social endpoints ----

        // When the player last looked at the feed (drives the unread dot).
        public string LastSeenFeedAt
        {
            // Stored as given; the comparison with feed items happens elsewhere.
            get => PlayerPrefs.GetString(KeyFeedSeen, "");
            set { PlayerPrefs.SetString(KeyFeedSeen, value ?? ""); PlayerPrefs.Save(); }
        }

        // Shared auth + one 401 re-auth retry for the social endpoints
        // (friends, neighbors, gallery, feed, reactions, blocks), generic in
        // method/path/body. done(status, body) always fires exactly once
        // (0 == network error).
        IEnumerator SocialRequest(string method, string path, string body, Action<long, string> done)
        {
            // Auth failure goes straight to done(0, null).
            if (!SignedIn)
            {
                bool okAuth = false;
                yield return AuthRoutine(r => okAuth = r);
                if (!okAuth) { done(0, null); yield break; }
            }
            // A second iteration only follows a 401 and a successful re-auth.
            int attempt = 0;
            while (attempt < 2)
            {
                using (var req = MakeRequest(method, ServerUrl + path, body))
                {
                    yield return req.SendWebRequest();
                    // First 401: drop the token, get a new guest session and retry once.
                    if (req.responseCode == 401 && attempt == 0)
                    {
                        PlayerPrefs.DeleteKey(KeyAccess);
                        bool ok = false;
                        yield return AuthRoutine(r => ok = r);
                        if (ok) { attempt++; continue; }
                        // Re-auth failed: leave the loop and report 0.
                        break;
                    }
                    // Every non-401 response, error codes included, is passed through with its
                    // status and body.
                    done(req.responseCode, req.downloadHandler.text);
                    yield break;
                }
            }
            // Reached only when the re-auth after a 401 failed.
            done(0, null);
        }

        /// <summary>
        /// GET and DELETE reuse their builders. Other verbs get a raw request with the bearer token
        /// and a 15 s timeout, and no upload handler when json is null.
        /// </summary>
        UnityWebRequest MakeRequest(string method, string url, string json)
        {
            if (method == "GET") return JsonGet(url);
            if (method == "DELETE") return JsonDelete(url);
            var req = new UnityWebRequest(url, method);
            if (json != null)
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + PlayerPrefs.GetString(KeyAccess, ""));
            req.timeout = 15;
            return req;
        }

        /// <summary>
        /// Any exception during parsing, or a non-object root, yields null. Callers test with "is
        /// JsonObject" or "?.".
        /// </summary>
        static JsonObject TryParseObject(string body)
        {
            try { return Json.Parse(body).AsObject(); }
            catch (Exception) { return null; }
        }

        // ---- friends ----

        /// This account's friend code — what you share with a friend so they
        /// can add you. done(code) or null on failure.
        public void FetchFriendCode(Action<string> done)
        {
            // Null on non-200; "" when the code field is missing.
            StartCoroutine(SocialRequest("GET", "/v1/me/friend-code", null,
                (status, body) => done(status == 200 ? TryParseObject(body)?.GetString("code", "") : null)));
        }

        /// Add a friend by their friend code. done(status, response object
        /// on 200 else null); 0 == network error.
        public void AddFriend(string code, Action<long, JsonObject> done)
        {
            // A null code becomes "" and whitespace is trimmed.
            var body = new JsonObject().Add("code", (code ?? "").Trim());
            StartCoroutine(SocialRequest("POST", "/v1/friends", body.ToJsonString(),
                (status, resp) => done(status, status == 200 ? TryParseObject(resp) : null)));
        }

        public void RemoveFriend(string accountId, Action<bool> done)
        {
            // Both 200 and 204 count as removed.
            StartCoroutine(SocialRequest("DELETE", "/v1/friends/" + accountId, null,
                (status, _) => done(status == 200 || status == 204)));
        }

        public void BlockAccount(string accountId, Action<bool> done)
        {
            // Both 200 and 204 count as blocked.
            var body = new JsonObject().Add("account", accountId);
            StartCoroutine(SocialRequest("POST", "/v1/blocks", body.ToJsonString(),
                (status, _) => done(status == 200 || status == 204)));
        }

        // ---- read-only browsing (GET neighbors / gallery / feed) ----

        public void FetchNeighbors(Action<List<JsonObject>> done)
        {
            // Null on non-200. A 200 without a "neighbors" array gives an empty list, because
            // ParseArray maps null to empty.
            StartCoroutine(SocialRequest("GET", "/v1/neighbors", null,
                (status, body) => done(status == 200 ? ParseArray(TryParseObject(body)?.GetArray("neighbors")) : null)));
        }

        public void FetchGallery(string cursor, Action<List<JsonObject>, string> done)
        {
            // The cursor is URL-escaped; a missing cursor asks for the first page.
            var path = "/v1/gallery" + (string.IsNullOrEmpty(cursor) ? "" : "?cursor=" + UnityWebRequest.EscapeURL(cursor));
            StartCoroutine(SocialRequest("GET", path, null, (status, body) =>
            {
                var o = status == 200 ? TryParseObject(body) : null;
                // An absent or empty cursor becomes null, which marks the last page.
                var nc = o?.GetString("cursor", "");
                // The snapshot list is null on failure.
                done(o == null ? null : ParseArray(o.GetArray("snapshots")), string.IsNullOrEmpty(nc) ? null : nc);
            }));
        }

        public void FetchFeed(Action<List<JsonObject>> done)
        {
            // Same shape as neighbors, read from "items".
            StartCoroutine(SocialRequest("GET", "/v1/feed", null,
                (status, body) => done(status == 200 ? ParseArray(TryParseObject(body)?.GetArray("items")) : null)));
        }

        public void FetchSnapshot(string snapshotId, Action<JsonObject> done)
        {
            // The whole object on 200, else null.
            StartCoroutine(SocialRequest("GET", "/v1/snapshots/" + snapshotId, null,
                (status, body) => done(status == 200 ? TryParseObject(body) : null)));
        }

        // Raw text body of a snapshot's blob, or null on failure.
        public void DownloadBlob(string blobUrlPath, Action<string> done)
        {
            // The path is appended to ServerUrl, so it has to start with "/".
            StartCoroutine(DownloadBlobRoutine(blobUrlPath, done));
        }

        IEnumerator DownloadBlobRoutine(string blobUrlPath, Action<string> done)
        {
            using (var req = JsonGet(ServerUrl + blobUrlPath))
            {
                // Longer than JsonGet's 15 s because blobs can be large.
                req.timeout = 30;
                yield return req.SendWebRequest();
                // Success gives the raw body text; any failure gives null.
                done(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
            }
        }

        // ---- reactions ----

        /// POST /reactions { kind }. done(list parsed from the response
        /// array) or null on failure.
        public void React(string snapshotId, string kind, Action<List<JsonObject>> done)
        {
            // The kind string goes in the body as given.
            var body = new JsonObject().Add("kind", kind);
            StartCoroutine(SocialRequest("POST", "/v1/snapshots/" + snapshotId + "/reactions", body.ToJsonString(),
                (status, resp) =>
                {
                    if (status != 200) { done(null); return; }
                    // Here the response root is a JSON array, unlike the other list endpoints that
                    // wrap it in an object.
                    try { done(ParseArray(Json.Parse(resp).AsArray())); }
                    catch (Exception) { done(null); }
                }));
        }

        /// <summary>
        /// A null array gives an empty list. Elements that aren't objects are skipped, so one bad
        /// entry doesn't lose the rest.
        /// </summary>
        static List<JsonObject> ParseArray(JsonArray arr)
        {
            var outList = new List<JsonObject>();
            if (arr == null) return outList;
            for (int i = 0; i < arr.Count; i++)
            {
                try { outList.Add(arr[i].AsObject()); }
                catch (Exception) { /* skip malformed entry, keep the rest */ }
            }
            return outList;
        }

        // ---- sharing a tower's state ----

        // The public share page for a published snapshot.
        public static string ShareUrl(string snapshotId) => "https://skyline-game.example/t/" + snapshotId;

        /// The snapshot id from the most recent publish this install did,
        /// "" before the first, or after signing out/deleting the account.
        public string LastPublishedId => PlayerPrefs.GetString(KeyLastPubId, "");
        /// <summary>
        /// Title from the same publish as LastPublishedId.
        /// </summary>
        public string LastPublishedTitle => PlayerPrefs.GetString(KeyLastPubTitle, "");

        /// Publish the slot's current save as a snapshot of its cloud tower
        /// (POST snapshots {title, envelope, save}). The slot must already be
        /// cloud-linked. done(ok, verified, message, snapshotId).
        public void PublishSnapshot(SimWorld world, string slotId, string title, Action<bool, bool, string, string> done)
        {
            // Rejected before any network work.
            if (world == null || string.IsNullOrEmpty(slotId))
            { done(false, false, "nothing to publish", ""); return; }
            // Publish is not queued the way saves are; the caller gets a busy message.
            if (Busy)
            { done(false, false, "cloud is busy — try again in a moment", ""); return; }
            StartCoroutine(PublishRoutine(world, slotId, title, done));
        }

        IEnumerator PublishRoutine(SimWorld world, string slotId, string title, Action<bool, bool, string, string> done)
        {
            // Holds the shared lock until the final response.
            Busy = true;
            SetStatus("cloud: publishing…");
            // Publishing needs a slot that already has a cloud tower.
            var meta = SaveManager.ReadMeta(slotId);
            if (meta == null || !meta.CloudLinked)
            { Busy = false; done(false, false, "save this tower to the cloud first", ""); yield break; }
            // Save and hash are taken before any wait, so the snapshot is the world as it was at
            // call time.
            var save = world.SaveToJson();
            var hash = Fnv.Hash64(save).ToString("x16");
            // Same as the push envelope plus towerRank.
            var envelope = new JsonObject()
                .Add("tick", world.Tick)
                .Add("star", world.Economy.StarLevel)
                .Add("population", world.People.StarPopulation)
                .Add("funds", world.Economy.Funds)
                .Add("towerRank", world.Economy.TowerRank)
                .Add("stateHash", hash);
            // Trimmed and defaulted, then cut to 80 characters. A 100-character title keeps its
            // first 80.
            string pubTitle = string.IsNullOrEmpty(title) ? "My Tower" : title.Trim();
            if (pubTitle.Length > 80) pubTitle = pubTitle.Substring(0, 80);
            var pBody = new JsonObject().Add("title", pubTitle)
                .Add("envelope", envelope).Add("save", save).ToJsonString();

            // Sign in as a guest first when there is no token.
            if (!SignedIn)
            {
                bool okAuth = false;
                yield return AuthRoutine(r => okAuth = r);
                if (!okAuth)
                { Busy = false; done(false, false, "cloud offline — try again later", ""); yield break; }
            }
            // The second pass happens only after a 401 and a successful re-auth; continue moves to
            // attempt 1.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (var pReq = JsonPost(ServerUrl + "/v1/towers/" + meta.cloudTowerId + "/snapshots", pBody, true))
                {
                    pReq.timeout = 30; // publish uploads the full save
                    yield return pReq.SendWebRequest();
                    // First 401: drop the token, re-auth, retry once.
                    if (pReq.responseCode == 401 && attempt == 0)
                    {
                        PlayerPrefs.DeleteKey(KeyAccess);
                        bool okAuth = false;
                        yield return AuthRoutine(r => okAuth = r);
                        if (okAuth) continue;
                        break;
                    }
                    // From here every branch returns a final answer.
                    Busy = false;
                    if (pReq.responseCode == 200)
                    {
                        var pj = TryParseObject(pReq.downloadHandler.text);
                        // Treated as unverified when the field is missing or the body doesn't
                        // parse.
                        bool verified = pj?.GetBool("verified", false) ?? false;
                        var pubId = pj?.GetString("snapshotId", "") ?? "";
                        // The last-publish keys are updated only when the server returned an id.
                        if (pubId.Length > 0)
                        {
                            PlayerPrefs.SetString(KeyLastPubId, pubId);
                            PlayerPrefs.SetString(KeyLastPubTitle, pubTitle);
                            PlayerPrefs.Save();
                        }
                        SetStatus("cloud: published \"" + pubTitle + "\"");
                        // The UI message depends on the verified flag.
                        done(true, verified, verified
                            ? "published + replay-verified — it's live in the gallery"
                            : "published — it's live in the gallery", pubId);
                    }
                    else if (pReq.responseCode == 429)
                        done(false, false, "publish limit reached (4/day) — try again tomorrow", "");
                    else if (pReq.responseCode == 422)
                        done(false, false, "the server rejected this save — try saving again first", "");
                    else if (pReq.responseCode == 404)
                        done(false, false, "this tower isn't on your cloud account — save to the cloud first", "");
                    else
                        done(false, false, "publish failed (" + Short(pReq) + ")", "");
                    // Run any save that was queued while the publish was in flight.
                    DrainPendingPush();
                    // Leaves the loop after the response has been handled.
                    yield break;
                }
            }
            // Reached only when the re-auth after a 401 failed.
            Busy = false;
            done(false, false, "cloud offline — try again later", "");
            DrainPendingPush();
        }

        // ---- leaderboard (GET /v1/leaderboard) ----

        public sealed class LeaderboardRow
        {
            /// <summary>
            /// One leaderboard entry; missing fields default to 0, "" or false.
            /// </summary>
            public long Rank;
            public string AccountId, DisplayName, TowerName;
            public int Star, Population;
            public long Funds;
            /// <summary>
            /// Both flags are copied as booleans from the entry.
            /// </summary>
            public bool TowerRank, IsMe;
            public string SnapshotId, SnapshotTitle;
        }

        // Re-entrant guard: a second request while one is in flight is
        // dropped (callback fires with rows=null).
        bool _fetchingLeaderboard;
        /// <summary>
        /// Doesn't check Busy; the separate flag allows only one leaderboard request at a time.
        /// </summary>
        public void FetchLeaderboard(string metric, string scope, string cursor,
                                     Action<List<LeaderboardRow>, string> done)
        {
            // Rejected requests get (null, null), the same as failures.
            if (_fetchingLeaderboard) { done(null, null); return; }
            StartCoroutine(LeaderboardRoutine(metric, scope, cursor, done));
        }

        IEnumerator LeaderboardRoutine(string metric, string scope, string cursor,
                                       Action<List<LeaderboardRow>, string> done)
        {
            // Set before the first yield so a second call is refused.
            _fetchingLeaderboard = true;
            if (!SignedIn)
            {
                bool okAuth = false;
                yield return AuthRoutine(r => okAuth = r);
                if (!okAuth) { _fetchingLeaderboard = false; done(null, null); yield break; }
            }
            // Metric and scope are URL-escaped; the cursor parameter is left out when empty.
            var url = ServerUrl + "/v1/leaderboard?metric=" + UnityWebRequest.EscapeURL(metric)
                    + "&scope=" + UnityWebRequest.EscapeURL(scope)
                    + (string.IsNullOrEmpty(cursor) ? "" : "&cursor=" + UnityWebRequest.EscapeURL(cursor));
            int attempt = 0;
            // A second pass only follows a 401 and a successful re-auth.
            while (attempt < 2)
            {
                using (var req = JsonGet(url))
                {
                    yield return req.SendWebRequest();
                    // First 401: drop the token, re-auth as guest and retry.
                    if (req.responseCode == 401 && attempt == 0)
                    {
                        PlayerPrefs.DeleteKey(KeyAccess);
                        bool ok = false;
                        yield return AuthRoutine(r => ok = r);
                        if (ok) { attempt++; continue; }
                        break;
                    }
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        List<LeaderboardRow> rows = null;
                        string nextCursor = null;
                        try
                        {
                            // A missing "entries" array gives an empty list, not null.
                            var o = Json.Parse(req.downloadHandler.text).AsObject();
                            rows = new List<LeaderboardRow>();
                            var arr = o.GetArray("entries");
                            if (arr != null)
                                for (int i = 0; i < arr.Count; i++)
                                {
                                    var r = arr[i].AsObject();
                                    rows.Add(new LeaderboardRow
                                    {
                                        Rank = r.GetLong("rank", 0),
                                        AccountId = r.GetString("accountId", ""),
                                        DisplayName = r.GetString("displayName", ""),
                                        TowerName = r.GetString("towerName", ""),
                                        Star = r.GetInt("star", 0),
                                        Population = r.GetInt("population", 0),
                                        Funds = r.GetLong("funds", 0),
                                        TowerRank = r.GetBool("towerRank", false),
                                        IsMe = r.GetBool("isMe", false),
                                        SnapshotId = r.GetString("snapshotId", ""),
                                        SnapshotTitle = r.GetString("snapshotTitle", ""),
                                    });
                                }
                            var nc = o.GetString("cursor", "");
                            // An empty cursor becomes null, meaning no further page.
                            nextCursor = nc.Length > 0 ? nc : null;
                        }
                        catch (Exception e) { Debug.LogException(e); rows = null; }
                        // Cleared before the callback so the callback can request the next page.
                        _fetchingLeaderboard = false;
                        done(rows, nextCursor);
                        yield break;
                    }
                    // A non-401 failure ends the loop and reports (null, null).
                    break;
                }
            }
            _fetchingLeaderboard = false;
            done(null, null);
        }

        // ---- cloud conflict: this device vs. the version in the cloud ----

        sealed class Conflict
        {
            /// <summary>
            /// Everything the rejected push sent plus the server's head rev, so either button can
            /// finish without rebuilding the save.
            /// </summary>
            public string SlotId, SlotName, TowerId;
            public string SaveJson, EnvelopeJson, Hash;
            public long ServerRev;
        }
        /// <summary>
        /// Non-null while the dialog is open. The Keep routines and SignOut clear it.
        /// </summary>
        Conflict _conflict;
        /// <summary>
        /// Lets other UI see that the dialog is open.
        /// </summary>
        public bool ConflictOpen => _conflict != null;

        /// <summary>
        /// Built lazily on the first frame the dialog shows.
        /// </summary>
        UiModal _modal;
        GUIStyle _modalName, _modalBody, _modalButton;

        /// <summary>
        /// Draws only while a conflict exists.
        /// </summary>
        void OnGUI()
        {
            if (_conflict == null) return;
            // In Unity IMGUI a lower depth draws on top, so this modal sits above other OnGUI
            // components.
            GUI.depth = -100;
            float s = UiTheme.UiScale();
            EnsureModalStyles(s);
            // Created once and reused for the rest of this component's life.
            if (_modal == null) _modal = new UiModal(49421);
            // No full-screen background block; the modal card only.
            _modal.Draw("CLOUD CONFLICT", 480f, 320f, DrawConflictBody, false);
        }

        /// <summary>
        /// Styles are rebuilt only when the scaled button size changes. Scale 1.2 gives size 18; if
        /// the cached button is already 18, nothing is rebuilt.
        /// </summary>
        void EnsureModalStyles(float s)
        {
            int nb = Mathf.RoundToInt(15f * s);
            if (_modalButton != null && _modalButton.fontSize == nb) return;
            _modalName = new GUIStyle(GUI.skin.label)
            { fontSize = Mathf.RoundToInt(16f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _modalBody = new GUIStyle(GUI.skin.label)
            { fontSize = Mathf.RoundToInt(12f * s), alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
            _modalButton = new GUIStyle(GUI.skin.button)
            { fontSize = nb, wordWrap = true, richText = true };
            UiTheme.StyleButton(_modalButton);
            _modalName.normal.textColor = UiTheme.Text;
            _modalBody.normal.textColor = UiTheme.TextDim;
            // The theme font is applied only when one is loaded.
            if (UiTheme.Ui != null) { _modalName.font = UiTheme.Ui; _modalBody.font = UiTheme.Ui; }
        }

        void DrawConflictBody()
        {
            float s = UiTheme.UiScale();
            // Captured so one frame's buttons act on one conflict.
            var c = _conflict;
            // The dialog may close between frames.
            if (c == null) return;
            GUILayout.Label("“" + c.SlotName + "”", _modalName);
            GUILayout.Space(4f * s);
            GUILayout.Label("Another device saved this tower to the cloud (rev " + c.ServerRev
                + "). Keep playing with this device's version, or switch to the cloud one?"
                + "\n<color=#9aa3bfaa>Keep Cloud saves this device's version as \""
                + c.SlotName + " (backup)\" first — nothing is lost either way.</color>", _modalBody);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Both buttons are disabled while another operation holds the lock; the routines also
            // check Busy.
            GUI.enabled = !Busy;
            if (GUILayout.Button("Keep This Device", _modalButton, GUILayout.Height(54f * s)))
            { SoundManager.UiClick(); StartCoroutine(KeepDeviceRoutine(c)); }
            GUILayout.Space(8f * s);
            if (GUILayout.Button("Keep Cloud", _modalButton, GUILayout.Height(54f * s)))
            { SoundManager.UiClick(); StartCoroutine(KeepCloudRoutine(c)); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Forces this device's save over the server head by sending If-Match with the rev seen in
        /// the 412.
        /// </summary>
        IEnumerator KeepDeviceRoutine(Conflict c)
        {
            if (Busy) yield break;
            Busy = true;
            SetStatus("cloud: keeping this device's version…");
            // The envelope was kept as a string and is parsed back into a JSON node for the body.
            var body = new JsonObject().Add("envelope", Json.Parse(c.EnvelopeJson)).Add("save", c.SaveJson).ToJsonString();
            using (var req = JsonPut(ServerUrl + "/v1/towers/" + c.TowerId + "/saves", body))
            {
                req.SetRequestHeader("If-Match", "\"" + c.ServerRev + "\"");
                yield return req.SendWebRequest();
                if (req.responseCode == 200)
                {
                    // The returned rev and the conflict's hash become the slot's sync point.
                    var newRev = Json.Parse(req.downloadHandler.text).AsObject().GetLong("rev", 0);
                    SaveManager.SetCloudBinding(c.SlotId, c.TowerId, newRev, c.Hash);
                    // Closing the dialog lets OnLocalSaved push again.
                    _conflict = null;
                    SetStatus("cloud: this device's version won (rev " + newRev + ")");
                }
                else if (req.responseCode == 412)
                {
                    // The dialog stays open with the new server rev, so pressing again targets it.
                    try
                    {
                        var head = Json.Parse(req.downloadHandler.text).AsObject().GetObject("head");
                        if (head != null) c.ServerRev = head.GetLong("rev", 0);
                    }
                    catch (Exception) { c.ServerRev += 1; /* no head in body */ }
                    SetStatus("cloud moved again (rev " + c.ServerRev + ") — choose again");
                }
                else SetStatus("cloud: keep-device failed (" + Short(req) + ") — try again");
            }
            // No queued save is drained here; OnLocalSaved drops saves while a conflict is open.
            Busy = false;
        }

        /// <summary>
        /// Takes the server head and keeps this device's version as a backup slot.
        /// </summary>
        IEnumerator KeepCloudRoutine(Conflict c)
        {
            if (Busy) yield break;
            Busy = true;
            // A queued save must not push the old local state over the cloud version.
            ClearPendingPush();
            SetStatus("cloud: switching to the cloud version…");
            JsonObject head = null; string blob = null;
            yield return FetchHeadAndBlob(c.TowerId, (h, b) => { head = h; blob = b; });
            // On download failure the dialog stays open.
            if (head == null || blob == null) { Busy = false; yield break; }
            // Always backs up here, unlike PullSlotRoutine, which backs up only when the hash
            // differs.
            SaveManager.DuplicateSlot(c.SlotId, c.SlotName + " (backup)");
            // The slot takes the server blob with its head rev and hash.
            SaveManager.ReplaceWorldJson(c.SlotId, blob, c.TowerId, head.GetLong("rev", 0),
                head.GetString("stateHash", ""), head.GetInt("star", -1),
                head.GetLong("funds", 0), head.GetInt("population", 0));
            _conflict = null;
            SetStatus("cloud: switched to the cloud version — local copy kept as backup");
            // Released before the reload.
            Busy = false;
            var sm = FindObjectOfType<SaveManager>();
            // Reloaded only when the slot is the active one, so play continues on the cloud state.
            if (sm != null && sm.ActiveId == c.SlotId) sm.LoadSlot(c.SlotId); // reload the new blob in-place
        }

        /// DELETE /v1/me — the server deletes the account; the client forgets
        /// its creds and disables cloud sync. Local towers are kept.
        public void DeleteAccount(Action<bool> done = null)
        {
            // When busy, the optional callback gets false.
            if (!Busy) StartCoroutine(DeleteAccountRoutine(done));
            else done?.Invoke(false);
        }

        IEnumerator DeleteAccountRoutine(Action<bool> done)
        {
            // Holds the lock through the delete and the local cleanup.
            Busy = true;
            SetStatus("cloud: deleting account…");
            bool ok = false;
            int attempt = 0;
            // At most two DELETEs; the second only after a 401 and a successful guest re-auth.
            while (attempt < 2 && !ok)
            {
                using (var req = JsonDelete(ServerUrl + "/v1/me"))
                {
                    yield return req.SendWebRequest();
                    // Only a transport success counts as deleted.
                    ok = req.result == UnityWebRequest.Result.Success;
                    if (!ok && req.responseCode == 401 && attempt == 0)
                    {
                        bool authed = false;
                        yield return AuthRoutine(r => authed = r);
                        if (!authed) break;
                    }
                    else if (!ok) { SetStatus("delete failed (" + Short(req) + ") — try again online"); break; }
                    // After a successful re-auth this moves to the second attempt.
                    attempt++;
                }
            }
            // Local state is cleared only once the server confirmed the delete.
            if (ok)
            {
                // Clears more than SignOut: it also removes the device id and the legacy keys.
                foreach (var k in new[] { KeyAccess, KeyRefresh, KeyAccount, KeyEmail, KeyUsername, LegacyKeyTower, LegacyKeyRev, KeyDevice, KeyLastPubId, KeyLastPubTitle })
                    PlayerPrefs.DeleteKey(k);
                // Sync is switched off, so no guest account is made automatically afterwards.
                PlayerPrefs.SetInt(KeyEnabled, 0);
                PlayerPrefs.Save();
                // Slot bindings belonged to the deleted account.
                SaveManager.ClearAllCloudBindings();
                CloudTowers = null;
                MeKnown = false; EmailVerified = false; HasPassword = false;
                SetStatus("cloud account deleted — local towers kept");
            }
            // The callback runs after Busy is released, whatever the outcome.
            Busy = false;
            done?.Invoke(ok);
        }

        // ---- raw request builders ----

        UnityWebRequest JsonPost(string url, string json, bool auth)
        {
            // 10 s timeout. The token is optional because guest, login, register, link and forgot
            // are called without one.
            var req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (auth) req.SetRequestHeader("Authorization", "Bearer " + PlayerPrefs.GetString(KeyAccess, ""));
            req.timeout = 10;
            return req;
        }

        /// <summary>
        /// 20 s timeout, as the body carries the full save.
        /// </summary>
        UnityWebRequest JsonPut(string url, string json)
        {
            var req = new UnityWebRequest(url, "PUT");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + PlayerPrefs.GetString(KeyAccess, ""));
            req.timeout = 20;
            return req;
        }

        /// <summary>
        /// No upload handler; the bearer token is always sent.
        /// </summary>
        UnityWebRequest JsonDelete(string url)
        {
            var req = new UnityWebRequest(url, "DELETE");
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", "Bearer " + PlayerPrefs.GetString(KeyAccess, ""));
            req.timeout = 15;
            return req;
        }

        /// <summary>
        /// UnityWebRequest.Get already attaches a download handler; only the token and timeout are
        /// added here.
        /// </summary>
        UnityWebRequest JsonGet(string url)
        {
            var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", "Bearer " + PlayerPrefs.GetString(KeyAccess, ""));
            req.timeout = 15;
            return req;
        }

        /// <summary>
        /// Gives "HTTP &lt;code&gt;" when any response arrived. responseCode 0 means none did, so
        /// the transport error text or "network error" is used.
        /// </summary>
        static string Short(UnityWebRequest req)
        {
            if (req.responseCode > 0) return "HTTP " + req.responseCode;
            return req.error ?? "network error";
        }

        /// <summary>
        /// Unscaled time, so the status timestamp keeps advancing even when Time.timeScale is 0.
        /// </summary>
        void SetStatus(string s) { Status = s; StatusTime = Time.unscaledTime; Debug.Log("[TowerTime] " + s); }
    }
}
