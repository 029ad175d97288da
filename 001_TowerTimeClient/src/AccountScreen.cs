/*
 * Draws the optional cloud-account modal with Unity's immediate-mode GUI. It offers sign-in or
 * registration, device-code linking, password changes, sign-out and username editing. Which
 * section appears is decided on every OnGUI pass from the private flags below and from CloudSync's
 * account properties. Callbacks handed to CloudSync only write busy flags and message strings,
 * which the following pass then displays. A static nudge row can be drawn by other screens, and it
 * opens this screen through the shared Instance.
 */
using System;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// Optional email+password account so towers follow the player across devices. Shown as a
    /// modal; playing does not require signing in.
    /// </summary>
    public sealed class AccountScreen : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component. The
        /// static nudge reaches the screen through it, so it may be null.
        /// </summary>
        public static AccountScreen Instance { get; private set; }
        public bool IsOpen => _open;

        bool _open;
        Vector2 _scroll;
        int _mode;                 // 0=sign in, 1=register
        string _email = "";
        string _password = "";
        string _regUsername = "";
        /// <summary>
        /// Set in Submit and cleared only inside the CloudSync callback. While it is set the submit
        /// button stays disabled and shows an ellipsis, so a second request can't be sent.
        /// </summary>
        bool _authBusy;
        /// <summary>
        /// _error is drawn in the error style and _info in the dim sub style. Open, a mode switch
        /// and a new submit each clear both.
        /// </summary>
        string _error;
        string _info;
        /// <summary>
        /// Device-code linking state: whether the code entry row is expanded, the typed code, and
        /// the failure message shown under it.
        /// </summary>
        bool _linkOpen;
        string _linkText = "";
        string _linkMsg;
        /// <summary>
        /// Password editor state. _pwBusy blocks Save while a ChangePassword request is
        /// outstanding.
        /// </summary>
        bool _pwOpen;
        string _pwCurrent = "";
        string _pwNew = "";
        string _pwMsg;
        bool _pwBusy;
        /// <summary>
        /// Sign-out takes two steps: the first button only sets this flag, and the danger button
        /// drawn under the warning does the actual sign-out.
        /// </summary>
        bool _confirmSignOut;
        /// <summary>
        /// Username editor state. DrawNudge can set _unameEdit from outside so the modal opens
        /// straight into the editor.
        /// </summary>
        bool _unameEdit;
        string _unameText = "";
        string _unameMsg;
        bool _unameBusy;

        /// <summary>
        /// Created lazily on the first visible OnGUI pass and reused afterwards.
        /// </summary>
        UiModal _modal;
        GUIStyle _label, _sub, _dim, _err, _button, _primary, _danger, _ghost, _field, _emailStyle;
        /// <summary>
        /// Scaled font size the cached styles were built for. It starts at -1, which no rounded
        /// size matches, so the first EnsureStyles always builds.
        /// </summary>
        int _fontSize = -1;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Clears all status messages and the sign-out confirmation and scrolls back to the top.
        /// Typed text, _mode and the open or closed state of the sub-editors are kept across
        /// openings.
        /// </summary>
        public void Open()
        {
            _open = true;
            _error = null; _info = null; _pwMsg = null; _unameMsg = null; _linkMsg = null;
            _confirmSignOut = false;
            _scroll = Vector2.zero;
            // EnsureMe is called only when cloud sync is enabled. Nothing here waits for it; the
            // username section keeps showing "loading…" until MeKnown turns true.
            if (CloudSync.Instance != null && CloudSync.Instance.Enabled) CloudSync.Instance.EnsureMe();
        }

        /// <summary>
        /// Only hides the modal. Field contents and editor flags stay as they were for the next
        /// Open.
        /// </summary>
        public void Close() { _open = false; }

        /// <summary>
        /// Once this PlayerPrefs int is 1, NudgePending stays false on this device, even for later
        /// accounts.
        /// </summary>
        const string NudgeKey = "tt_uname_nudge_done";
        /// <summary>
        /// The nudge styles are static because DrawNudge is static and draws inside other screens'
        /// GUI code. _nudgeFs starts at -1 for the same rebuild reason as _fontSize.
        /// </summary>
        static GUIStyle _nudgeLabel, _nudgeBtn, _nudgeX;
        static int _nudgeFs = -1;

        /// <summary>
        /// True when a signed-in player has no username yet and hasn't dismissed the prompt
        /// (PlayerPrefs "tt_uname_nudge_done").
        /// </summary>
        public static bool NudgePending
        {
            get
            {
                var c = CloudSync.Instance;
                return c != null && c.Enabled && c.SignedIn && c.MeKnown
                    && c.AccountUsername.Length == 0 && PlayerPrefs.GetInt(NudgeKey, 0) == 0;
            }
        }

        /// <summary>
        /// Draws one row with a prompt, a Pick button and a dismiss button, and draws nothing when
        /// NudgePending is false. The caller supplies the UI scale s and an optional callback that
        /// closes its own screen. Pick runs that callback, then opens this screen and switches it
        /// into username editing. If no AccountScreen exists, Pick only closes the host.
        /// </summary>
        public static void DrawNudge(float s, System.Action closeHost)
        {
            if (!NudgePending) return;
            EnsureNudgeStyles(s);
            GUILayout.BeginHorizontal();
            GUILayout.Label("you show up as a random Builder tag — pick a username",
                _nudgeLabel, GUILayout.ExpandWidth(true), GUILayout.Height(40f * s));
            if (GUILayout.Button("Pick", _nudgeBtn, GUILayout.Width(72f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                closeHost?.Invoke();
                Instance?.Open();
                // Open leaves _unameEdit untouched, so setting it right after Open makes the modal
                // appear with the editor already expanded.
                if (Instance != null) Instance._unameEdit = true;
            }
            if (GUILayout.Button("×", _nudgeX, GUILayout.Width(36f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                // Saved at once, so the dismissal survives a restart. From the next frame on,
                // NudgePending reads the key and hides the row.
                PlayerPrefs.SetInt(NudgeKey, 1);
                PlayerPrefs.Save();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * s);
        }

        /// <summary>
        /// Rebuilds the styles only when the rounded font size changes. For example, s = 2 gives 24
        /// for the label and 36 for the dismiss glyph, and a later call with the same s returns at
        /// once.
        /// </summary>
        static void EnsureNudgeStyles(float s)
        {
            int fs = Mathf.RoundToInt(12f * s);
            if (_nudgeLabel != null && _nudgeFs == fs) return;
            _nudgeFs = fs;
            _nudgeLabel = new GUIStyle(GUI.skin.label) { fontSize = fs, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _nudgeLabel.normal.textColor = TowerTimePalette.AccentHi;
            _nudgeBtn = new GUIStyle(GUI.skin.button) { fontSize = fs };
            UiTheme.StylePrimary(_nudgeBtn);
            _nudgeX = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(18f * s), alignment = TextAnchor.MiddleCenter };
            UiTheme.StyleGhost(_nudgeX);
            if (UiTheme.Ui != null) { _nudgeLabel.font = UiTheme.Ui; _nudgeBtn.font = UiTheme.Ui; }
        }

        void OnGUI()
        {
            if (!_open) return;
            // A lower depth puts this OnGUI on top of other OnGUI components that use a higher
            // depth.
            GUI.depth = -100;
            float s = UiTheme.UiScale();
            EnsureStyles(s);
            if (_modal == null) _modal = new UiModal(44231);
            // When Draw returns true the modal closes, with a click sound first.
            if (_modal.Draw("ACCOUNT", 520f, 680f, DrawBody, true))
            {
                SoundManager.UiClick();
                Close();
            }
        }

        void EnsureStyles(float s)
        {
            int fs = Mathf.RoundToInt(14f * s);
            if (_label != null && _fontSize == fs) return;
            _fontSize = fs;
            _label = new GUIStyle(GUI.skin.label) { fontSize = fs, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _sub = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11f * s), richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            // _dim and _err start as copies of _sub and differ from it only in the text color set
            // below.
            _dim = new GUIStyle(_sub);
            _err = new GUIStyle(_sub);
            _emailStyle = new GUIStyle(_label) { fontSize = Mathf.RoundToInt(16f * s), fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            _button = new GUIStyle(GUI.skin.button) { fontSize = fs, richText = true };
            _primary = new GUIStyle(_button);
            _danger = new GUIStyle(_button) { fontSize = Mathf.RoundToInt(12f * s) };
            _ghost = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12f * s) };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = fs };
            UiTheme.StyleButton(_button);
            UiTheme.StylePrimary(_primary);
            UiTheme.StyleDanger(_danger);
            UiTheme.StyleGhost(_ghost);
            // Text fields get the same theme treatment as plain buttons.
            UiTheme.StyleButton(_field);
            _label.normal.textColor = UiTheme.Text;
            _sub.normal.textColor = UiTheme.TextDim;
            _dim.normal.textColor = UiTheme.TextDim;
            _err.normal.textColor = TowerTimePalette.StateBad;
            _emailStyle.normal.textColor = UiTheme.Text;
            if (UiTheme.Ui != null)
            {
                _label.font = UiTheme.Ui; _sub.font = UiTheme.Ui; _dim.font = UiTheme.Ui;
                _err.font = UiTheme.Ui; _emailStyle.font = UiTheme.Ui;
            }
        }

        /// <summary>
        /// The form is chosen by whether AccountEmail is non-empty, not by SignedIn. A device that
        /// is signed in without an email, for example one linked by code, still sees the auth form.
        /// It also gets the username section, because that section is shown when sync is enabled
        /// and either condition holds.
        /// </summary>
        void DrawBody()
        {
            float s = UiTheme.UiScale();
            var cloud = CloudSync.Instance;
            if (cloud == null)
            {
                GUILayout.Label("cloud sync isn't available", _dim);
                return;
            }
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            if (cloud.AccountEmail.Length > 0) DrawSignedIn(cloud, s);
            else DrawAuthForm(cloud, s);
            if (cloud.Enabled && (cloud.SignedIn || cloud.AccountEmail.Length > 0))
                DrawUsernameSection(cloud, s);
            GUILayout.EndScrollView();
        }

        void DrawAuthForm(CloudSync cloud, float s)
        {
            GUILayout.Label("One account keeps your towers portable — play the same towers on iPhone, Mac, and PC.", _sub);
            GUILayout.Space(8f * s);
            var seg = UiModal.Segmented(_mode, new[] { "Sign In", "Create Account" }, 48f * s, s);
            if (seg != _mode)
            {
                SoundManager.UiClick();
                _mode = seg;
                _error = null; _info = null;
            }
            GUILayout.Space(10f * s);
            GUILayout.Label("Email", _sub);
            _email = GUILayout.TextField(_email ?? "", _field, GUILayout.Height(50f * s));
            GUILayout.Space(6f * s);
            GUILayout.Label("Password", _sub);
            _password = GUILayout.PasswordField(_password ?? "", '•', _field, GUILayout.Height(50f * s));
            if (_mode == 1)
            {
                GUILayout.Space(6f * s);
                GUILayout.Label("Username <color=#9aa3bfaa>(optional — your public name on leaderboards)</color>", _sub);
                _regUsername = GUILayout.TextField(_regUsername ?? "", _field, GUILayout.Height(50f * s));
            }
            GUILayout.Space(10f * s);
            if (!string.IsNullOrEmpty(_error)) { GUILayout.Label(_error, _err); GUILayout.Space(4f * s); }
            if (!string.IsNullOrEmpty(_info)) { GUILayout.Label(_info, _sub); GUILayout.Space(4f * s); }
            // GUI.enabled is global IMGUI state. It is saved here and restored after each gated
            // button so that disabling one button doesn't grey out the controls drawn after it.
            bool prev = GUI.enabled;
            // Submit needs no request in flight, the trimmed email to contain "@", and a non-empty
            // password. " a@b " passes; "ab" or an empty password does not.
            GUI.enabled = !_authBusy && !cloud.Busy && (_email ?? "").Trim().Contains("@") && (_password ?? "").Length > 0;
            if (GUILayout.Button(_authBusy ? "…" : (_mode == 1 ? "Create Account" : "Sign In"),
                _primary, GUILayout.Height(54f * s)))
            {
                SoundManager.UiClick();
                Submit(cloud);
            }
            GUI.enabled = prev;
            if (_mode == 0)
            {
                GUILayout.Space(4f * s);
                // Password reset needs only a plausible email, not a password.
                GUI.enabled = !_authBusy && (_email ?? "").Trim().Contains("@");
                if (GUILayout.Button("Forgot password?", _ghost, GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    _error = null;
                    // The callback result is ignored, and the same neutral message appears
                    // whatever the outcome.
                    cloud.ForgotPassword(_email, _ => { });
                    _info = "If that address has an account, a reset link is on its way.";
                }
                GUI.enabled = prev;
            }
            GUILayout.Space(14f * s);
            UiModal.Eyebrow("LINK WITH A DEVICE CODE", s);
            GUILayout.Space(4f * s);
            GUILayout.Label("no email needed — on a device that already has your towers, mint a code via Settings → Link Another Device, then enter it here", _sub);
            GUILayout.Space(6f * s);
            if (!_linkOpen)
            {
                if (GUILayout.Button("I have a link code", _ghost, GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    _linkOpen = true; _linkText = "";
                }
            }
            else
            {
                GUILayout.BeginHorizontal();
                _linkText = GUILayout.TextField(_linkText ?? "", _field, GUILayout.ExpandWidth(true), GUILayout.Height(50f * s));
                GUILayout.Space(6f * s);
                // Link is enabled once the trimmed code reaches 8 characters and CloudSync isn't
                // busy. The text is passed to LinkWithCode as typed.
                GUI.enabled = !cloud.Busy && (_linkText ?? "").Trim().Length >= 8;
                if (GUILayout.Button("Link", _button, GUILayout.Width(84f * s), GUILayout.Height(50f * s)))
                {
                    SoundManager.UiClick();
                    _linkMsg = null;
                    cloud.LinkWithCode(_linkText, ok =>
                    {
                        // On success the entry row collapses and its text is cleared. The success
                        // note goes to _info, the auth form's general message slot.
                        if (ok) { _linkOpen = false; _linkText = ""; _info = "device linked — your towers are syncing"; }
                        else _linkMsg = "that code didn't work — check it and try again";
                    });
                }
                GUI.enabled = prev;
                GUILayout.EndHorizontal();
                if (!string.IsNullOrEmpty(_linkMsg)) GUILayout.Label(_linkMsg, _err);
            }
        }

        /// <summary>
        /// Sends the trimmed email and the password as typed. When registering, it also sends the
        /// username trimmed and lowercased, so " Bob_1 " becomes "bob_1". The HTTP-style status and
        /// error code returned are turned into one _error message.
        /// </summary>
        void Submit(CloudSync cloud)
        {
            _authBusy = true; _error = null; _info = null;
            string mail = (_email ?? "").Trim();
            if (_mode == 1)
            {
                string uname = (_regUsername ?? "").Trim().ToLowerInvariant();
                cloud.RegisterWithEmail(mail, _password, uname, (status, err) =>
                {
                    _authBusy = false;
                    // Status 400 picks a message by error code: "weak_password", then
                    // "bad_username", and any other code is treated as a bad email. Status 409
                    // splits the same way between "username_taken" and an existing email.
                    if (status == 200) AuthSucceeded();
                    else if (status == 400) _error = (err == "weak_password") ? "password needs at least 8 characters"
                        : (err == "bad_username" ? "usernames are 3–20 characters: letters, numbers and _" : "that doesn't look like an email address");
                    else if (status == 409) _error = (err == "username_taken") ? "that username is taken — pick another" : "that email already has an account — try signing in";
                    else if (status == 429) _error = "too many attempts — wait a few minutes and try again";
                    else _error = "can't reach the cloud — check your connection and try again";
                });
            }
            else
            {
                // Sign-in ignores the error code and maps only 401, 429 and any other failure.
                cloud.SignInWithEmail(mail, _password, (status, _) =>
                {
                    _authBusy = false;
                    if (status == 200) AuthSucceeded();
                    else _error = (status == 401) ? "wrong email or password"
                        : (status == 429 ? "too many attempts — wait a few minutes and try again" : "can't reach the cloud — check your connection and try again");
                });
            }
        }

        /// <summary>
        /// Clears the secrets and the form messages but keeps the email. The switch to the
        /// signed-in view comes only from cloud.AccountEmail becoming non-empty on a later pass.
        /// </summary>
        void AuthSucceeded()
        {
            _password = ""; _regUsername = ""; _error = null; _info = null;
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// Shows the signed-in account, the password editor, the device hint and the two-step
        /// sign-out.
        /// </summary>
        void DrawSignedIn(CloudSync cloud, float s)
        {
            UiModal.Eyebrow("SIGNED IN", s);
            GUILayout.Space(6f * s);
            GUILayout.Label(cloud.AccountEmail, _emailStyle, GUILayout.Height(26f * s));
            GUILayout.Label(cloud.EmailVerified ? "<color=#7fd4ff>email verified</color>" : "verification email sent — check your inbox", _sub);
            GUILayout.Label("your towers sync to this account on every device you sign in on", _sub);
            if (!string.IsNullOrEmpty(_info)) { GUILayout.Space(4f * s); GUILayout.Label(_info, _sub); }
            GUILayout.Space(12f * s);
            // HasPassword decides both the labels and whether a current password must be entered.
            UiModal.Eyebrow(cloud.HasPassword ? "PASSWORD" : "SET A PASSWORD", s);
            GUILayout.Space(4f * s);
            if (!_pwOpen)
            {
                if (GUILayout.Button(cloud.HasPassword ? "Change Password" : "Set a Password", _button, GUILayout.Height(46f * s)))
                {
                    SoundManager.UiClick();
                    _pwOpen = true; _pwMsg = null; _info = null;
                }
            }
            else
            {
                if (cloud.HasPassword)
                {
                    GUILayout.Label("Current password", _sub);
                    _pwCurrent = GUILayout.PasswordField(_pwCurrent ?? "", '•', _field, GUILayout.Height(50f * s));
                    GUILayout.Space(6f * s);
                }
                GUILayout.Label("New password", _sub);
                _pwNew = GUILayout.PasswordField(_pwNew ?? "", '•', _field, GUILayout.Height(50f * s));
                GUILayout.Space(8f * s);
                GUILayout.BeginHorizontal();
                bool prev = GUI.enabled;
                // Save needs a new password and, when one already exists, the current one too. The
                // 8-character minimum is left to the 400 response.
                GUI.enabled = !_pwBusy && (_pwNew ?? "").Length > 0
                              && (!cloud.HasPassword || (_pwCurrent ?? "").Length > 0);
                if (GUILayout.Button(_pwBusy ? "…" : "Save", _button, GUILayout.Width(96f * s), GUILayout.Height(46f * s)))
                {
                    SoundManager.UiClick();
                    _pwBusy = true; _pwMsg = null;
                    // With no existing password, the current-password argument is the empty
                    // string.
                    cloud.ChangePassword(_pwCurrent ?? "", _pwNew ?? "", status =>
                    {
                        _pwBusy = false;
                        if (status == 200) { _pwOpen = false; _pwCurrent = ""; _pwNew = ""; _info = "password updated"; }
                        else if (status == 400) _pwMsg = "new password needs at least 8 characters";
                        else if (status == 401) _pwMsg = "that current password isn't right";
                        else _pwMsg = "can't reach the cloud — try again when online";
                    });
                }
                GUI.enabled = prev;
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Cancel", _ghost, GUILayout.Width(88f * s), GUILayout.Height(46f * s)))
                {
                    SoundManager.UiClick();
                    _pwOpen = false; _pwCurrent = ""; _pwNew = ""; _pwMsg = null;
                }
                GUILayout.EndHorizontal();
                if (!string.IsNullOrEmpty(_pwMsg)) GUILayout.Label(_pwMsg, _err);
            }
            GUILayout.Space(12f * s);
            UiModal.Eyebrow("THIS DEVICE", s);
            GUILayout.Space(4f * s);
            GUILayout.Label("link a device without email: Settings → Link Another Device", _sub);
            GUILayout.Space(6f * s);
            if (!_confirmSignOut)
            {
                if (GUILayout.Button("Sign Out…", _ghost, GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    _confirmSignOut = true;
                }
            }
            else
            {
                GUILayout.Label("Sign out? Towers already synced stay safe in the cloud under this account. Anything not yet synced stays only on this device, which continues as a fresh guest.", _label);
                GUILayout.Space(6f * s);
                GUILayout.BeginHorizontal();
                bool prev = GUI.enabled;
                // Only the Sign Out button is gated on cloud.Busy; Stay is always enabled.
                GUI.enabled = !cloud.Busy;
                if (GUILayout.Button("Sign Out", _danger, GUILayout.Width(110f * s), GUILayout.Height(46f * s)))
                {
                    SoundManager.UiClick();
                    _confirmSignOut = false;
                    cloud.SignOut();
                    // After SignOut, local state is reset so the next view starts on the Sign In
                    // tab with no leftover password or open editors.
                    _mode = 0; _password = ""; _pwOpen = false; _unameEdit = false; _info = null;
                }
                GUI.enabled = prev;
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Stay", _ghost, GUILayout.Width(84f * s), GUILayout.Height(46f * s)))
                {
                    SoundManager.UiClick();
                    _confirmSignOut = false;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Shown below either the signed-in view or the auth form. It stops at a loading line until
        /// CloudSync reports MeKnown.
        /// </summary>
        void DrawUsernameSection(CloudSync cloud, float s)
        {
            GUILayout.Space(14f * s);
            UiModal.Eyebrow("USERNAME", s);
            GUILayout.Space(4f * s);
            if (!cloud.MeKnown) { GUILayout.Label("loading…", _dim); return; }
            if (_unameEdit)
            {
                GUILayout.Label("3–20 characters: lowercase letters, numbers and _", _sub);
                GUILayout.BeginHorizontal();
                _unameText = GUILayout.TextField(_unameText ?? "", _field, GUILayout.ExpandWidth(true), GUILayout.Height(50f * s));
                GUILayout.Space(6f * s);
                bool prev = GUI.enabled;
                // Locally only a trimmed length of at least 3 is checked. The 20-character limit
                // and the allowed characters are left to the 400 response.
                GUI.enabled = !_unameBusy && (_unameText ?? "").Trim().Length >= 3;
                if (GUILayout.Button(_unameBusy ? "…" : "Save", _button, GUILayout.Width(96f * s), GUILayout.Height(50f * s)))
                {
                    SoundManager.UiClick();
                    _unameBusy = true; _unameMsg = null;
                    // The name is sent trimmed and lowercased. On 200 the editor closes and the
                    // displayed name is read from cloud.AccountUsername again.
                    cloud.SetUsername((_unameText ?? "").Trim().ToLowerInvariant(), status =>
                    {
                        _unameBusy = false;
                        if (status == 200) _unameEdit = false;
                        else if (status == 409) _unameMsg = "that username is taken — pick another";
                        else if (status == 400) _unameMsg = "usernames are 3–20 characters: letters, numbers and _";
                        else _unameMsg = "can't reach the cloud — try again when online";
                    });
                }
                GUI.enabled = prev;
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Cancel", _ghost, GUILayout.Width(88f * s), GUILayout.Height(50f * s)))
                {
                    SoundManager.UiClick();
                    _unameEdit = false; _unameMsg = null;
                }
                GUILayout.EndHorizontal();
                if (!string.IsNullOrEmpty(_unameMsg)) GUILayout.Label(_unameMsg, _err);
            }
            else
            {
                GUILayout.BeginHorizontal();
                if (cloud.AccountUsername.Length > 0)
                    GUILayout.Label($"<b>{cloud.AccountUsername}</b>", _label, GUILayout.ExpandWidth(true));
                else
                    GUILayout.Label("set a username so you're not Builder-1234 on the leaderboard", _sub, GUILayout.ExpandWidth(true));
                // The button is wider when it says "Pick Username" (160 versus 96 before scaling),
                // so the longer label fits.
                if (GUILayout.Button(cloud.AccountUsername.Length > 0 ? "Change" : "Pick Username",
                    _button, GUILayout.Width((cloud.AccountUsername.Length > 0 ? 96f : 160f) * s), GUILayout.Height(44f * s)))
                {
                    SoundManager.UiClick();
                    // The editor starts from the current username, or from an empty string when
                    // none is set.
                    _unameEdit = true; _unameText = cloud.AccountUsername; _unameMsg = null;
                }
                GUILayout.EndHorizontal();
            }
        }
    }
}
