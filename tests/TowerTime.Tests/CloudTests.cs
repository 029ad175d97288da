/*
 * Tests cloud sync and the account against a CloudServer started for each test, with separate data
 * folders acting as separate devices. The Cloud helpers start a player pointed at the server's
 * URL, enable sync, save from the bar and read the stored prefs. Get calls the server directly
 * with the stored access token, so a test can compare what was uploaded. Only the player started
 * last is running, so a driver made earlier is restarted before it is used again.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using TowerTime.Client;
using TowerTime.SimCore.Core;
using TowerTime.Stubs;
using UnityEngine;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>The player started against the stand-in cloud server, as the README starts both.</summary>
    internal static class Cloud
    {
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// The extra pref points the player at this server. With no data folder given, each call
        /// starts a new device on a fresh temporary folder.
        /// </summary>
        public static PlayerDriver Player(CloudServer server, string data = null) =>
            new PlayerDriver(data, null, "tt_cloud_url=" + server.Url);

        public static void Enable(PlayerDriver p) => p.Do("press Settings", "press Enable Cloud Sync", "wait", "press Close Settings");

        /// <summary>Starts a New Tower and saves it from the bar's SAVE panel (which pushes it); returns the slot id.</summary>
        public static string NewTowerSaved(PlayerDriver p)
        {
            p.Do("press New Tower", "frames 2");
            return Save(p);
        }

        /// <summary>Saves the tower being played from the bar's SAVE panel and waits for the push.</summary>
        public static string Save(PlayerDriver p)
        {
            p.Do("press Save", "press Save", "wait", "press ×");
            // The slot id returned is the one SaveManager now treats as active, the slot just
            // saved.
            return UnityEngine.Object.FindObjectOfType<SaveManager>().ActiveId;
        }

        /// <summary>Presses the last button drawn with this text (a modal's own button after a tab of the same name).</summary>
        public static string PressLast(PlayerDriver p, string text)
        {
            var all = StandIn.Controls;
            // Finds the highest control index whose kind is button and whose text matches, then
            // presses it with "press #i"; Last throws if none matches.
            int i = Enumerable.Range(0, all.Count).Last(n => all[n].Kind == "button" && all[n].Text == text);
            return p.Do("press #" + i);
        }

        public static string Pref(string key) => PlayerPrefs.GetString(key, "");

        /// <summary>GET on the server as the player now started (its stored access token).</summary>
        public static string Get(CloudServer server, string path)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, server.Url + path);
            req.Headers.Add("Authorization", "Bearer " + Pref("tt_cloud_access"));
            // Sends synchronously and returns status and body as one string, such as "200 " and a
            // save's JSON or "401 " and an error body, so one assert checks both.
            var resp = Http.Send(req);
            return (int)resp.StatusCode + " " + resp.Content.ReadAsStringAsync().Result;
        }
    }

    /// <summary>Issue 6: cloud sync and the account, two data folders as two devices on one stand-in server.</summary>
    [Collection("Player")]
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server, started in
        /// the constructor and stopped in Dispose.
        /// </summary>
        readonly CloudServer _server = new CloudServer();

        public CloudTests() { _server.Start(0); }

        public void Dispose() => _server.Stop();

        /// <summary>Mints a link code on the device now started and reads it off the menu.</summary>
        static string LinkCode(PlayerDriver p)
        {
            string s = p.Do("press Settings", "press Link Another Device", "wait", "screen");
            Assert.Contains("enter this on the other device · expires in 10:00", s);
            // The code is drawn as two parts split by spaces before "  @". Joining the groups
            // drops the gap, so "label: AB12  CD34  @" gives AB12CD34.
            var m = Regex.Match(s, @"label: ([A-Z0-9]{4})  ([A-Z0-9]{4,})  @");
            return m.Groups[1].Value + m.Groups[2].Value;
        }

        /// <summary>Device A with a tower saved to the cloud, and device B linked to A's account.</summary>
        (PlayerDriver a, PlayerDriver b) TwoDevices()
        {
            var a = Cloud.Player(_server);
            Cloud.Enable(a);
            Cloud.NewTowerSaved(a);
            // Restart brings device A back to its start menu before LinkCode opens Settings there.
            a = a.Restart();
            string code = LinkCode(a);
            var b = Cloud.Player(_server);
            b.Do("press Settings", "press I have an account", "type 0 " + code, "press Link", "wait", "press Close Settings");
            return (a, b);
        }

        [Fact]
        public void EnablingMakesAGuestAndASavePushesTheTower()
        {
            var p = Cloud.Player(_server);
            p.Do("press Settings", "press Enable Cloud Sync", "wait");
            Assert.Contains("cloud ready", p.Screen());
            // Enabling alone stores an account id before any sign-up.
            Assert.NotEqual("", Cloud.Pref("tt_cloud_account"));

            p.Do("press Close Settings");
            string slot = Cloud.NewTowerSaved(p);
            var meta = SaveManager.ReadMeta(slot);
            Assert.Equal(1, meta.cloudRev);
            // The first push makes cloud revision 1, and the server's head blob must match the
            // local world JSON exactly.
            Assert.Equal("200 " + SaveManager.ReadWorldJson(slot), Cloud.Get(_server, $"/v1/towers/{meta.cloudTowerId}/saves/head/blob"));
        }

        [Fact]
        public void TwoTowersInTwoSlotsSyncToTheirOwnCloudTowers()
        {
            var p = Cloud.Player(_server);
            Cloud.Enable(p);
            string first = Cloud.NewTowerSaved(p);
            p = p.Restart();
            string second = Cloud.NewTowerSaved(p);
            // Saving the second slot again raises only its revision. The first stays at 1 and the
            // second reaches 2, each under its own cloud tower.
            Cloud.Save(p);

            var a = SaveManager.ReadMeta(first);
            var b = SaveManager.ReadMeta(second);
            Assert.NotEqual(a.cloudTowerId, b.cloudTowerId);
            Assert.Equal((1, 2), (a.cloudRev, b.cloudRev));
            string towers = Cloud.Get(_server, "/v1/towers");
            Assert.Contains($"\"id\":\"{a.cloudTowerId}\",\"name\":\"My Tower\",\"headRev\":1", towers);
            Assert.Contains($"\"id\":\"{b.cloudTowerId}\",\"name\":\"My Tower\",\"headRev\":2", towers);
        }

        [Fact]
        public void ASecondDeviceLinksWithACodeOnce()
        {
            var a = Cloud.Player(_server);
            Cloud.Enable(a);
            string account = Cloud.Pref("tt_cloud_account");
            string code = LinkCode(a);
            a.Do("seconds 2");
            Assert.Contains("expires in 9:58", a.Screen());

            var b = Cloud.Player(_server);
            // Seven characters are too few, so the Link button stays disabled and pressing it only
            // prints that.
            b.Do("press Settings", "press I have an account", "type 0 " + code.Substring(0, 7));
            Assert.Contains("'Link' is disabled", b.Do("press Link"));
            b.Do("type 0 ZZZZ ZZZZ", "press Link", "wait");
            Assert.Contains("that code didn't work — check it and try again", b.Screen());
            b.Do("type 0 " + code, "press Link", "wait");
            Assert.Contains("device linked — your towers are syncing", b.Screen());
            Assert.Equal(account, Cloud.Pref("tt_cloud_account"));

            // After disabling, the same code is entered again and refused, so a code links only
            // once.
            b.Do("press Disable", "press I have an account", "type 0 " + code, "press Link", "wait");
            Assert.Contains("that code didn't work — check it and try again", b.Screen());
        }

        [Fact]
        public void TheSecondDeviceDownloadsTheTowerAndPullsANewerSave()
        {
            var (a, b) = TwoDevices();
            Assert.Contains("IN THE CLOUD", b.Screen());
            // Pressing the cloud tower downloads it into the only local slot, at revision 1.
            b.Do("press My Tower", "wait", "frames 1");
            Assert.True(PlayerDriver.Boot.IsPlaying);
            string slot = Assert.Single(SaveManager.List()).id;
            Assert.Equal(1, SaveManager.ReadMeta(slot).cloudRev);

            a = a.Restart();
            a.Do("press CONTINUE", "seconds 1");
            Cloud.Save(a);
            // A's save made revision 2; its world JSON is kept to compare with what B later pulls.
            string newer = SaveManager.ReadWorldJson(SaveManager.List()[0].id);

            // B plays on and quits; its own save on the way out meets the newer head and stays local.
            b = b.Restart();
            b.Do("press CONTINUE", "seconds 1", "quit");
            b = b.Restart();
            // Pulling the newer head overwrites B's slot with A's JSON at revision 2, and B's
            // local play survives as a backup slot.
            b.Do("wait", "press Newer save in the cloud", "wait");
            Assert.Equal(2, SaveManager.ReadMeta(slot).cloudRev);
            Assert.Equal(newer, SaveManager.ReadWorldJson(slot));
            Assert.Contains(SaveManager.List(), m => m.name == "My Tower (backup)");
            var pulled = StandIn.Controls.First(c => c.Kind == "button" && c.Text.Contains("My Tower |"));
            // Continues the pulled tower by pressing its menu entry through its control index; the
            // world then resumes near the tick A saved.
            b.Do("press #" + StandIn.Controls.ToList().IndexOf(pulled));
            int tick = SimWorldFactory.LoadDefault(newer).Tick;
            Assert.InRange(PlayerDriver.Boot.World.Tick, tick, tick + 2);
        }

        [Fact]
        public void BothDevicesChangeTheTowerAndTheConflictIsSettledEitherWay()
        {
            var (a, b) = TwoDevices();
            b.Do("press My Tower", "wait", "seconds 1");
            string slotB = Cloud.Save(b);
            string tower = SaveManager.ReadMeta(slotB).cloudTowerId;

            // A saves over rev 1 after B's rev 2: a conflict; A keeps its own version.
            a = a.Restart();
            a.Do("press CONTINUE", "seconds 1");
            string slotA = Cloud.Save(a);
            Assert.Contains("CLOUD CONFLICT", a.Screen());
            // Keeping this device pushes A's version over the head as revision 3.
            a.Do("press Keep This Device", "wait");
            Assert.DoesNotContain("CLOUD CONFLICT", a.Screen());
            Assert.Equal(3, SaveManager.ReadMeta(slotA).cloudRev);
            Assert.Equal("200 " + SaveManager.ReadWorldJson(slotA), Cloud.Get(_server, $"/v1/towers/{tower}/saves/head/blob"));

            // B saves over rev 2 after A's rev 3: B takes the cloud's version.
            b = b.Restart();
            b.Do("press CONTINUE", "seconds 1");
            Cloud.Save(b);
            // Keeping the cloud pulls revision 3 into B's slot and keeps B's own play as a backup.
            b.Do("press Keep Cloud", "wait");
            Assert.DoesNotContain("CLOUD CONFLICT", b.Screen());
            Assert.Equal(3, SaveManager.ReadMeta(slotB).cloudRev);
            Assert.Equal("200 " + SaveManager.ReadWorldJson(slotB), Cloud.Get(_server, $"/v1/towers/{tower}/saves/head/blob"));
            Assert.Contains(SaveManager.List(), m => m.name == "My Tower (backup)");
        }

        [Fact]
        public void AnAccountIsCreatedSignedOutAndInAndItsNameAndPasswordSet()
        {
            var p = Cloud.Player(_server);
            Cloud.Enable(p);
            p.Do("press Settings", "press Account", "press Create Account");
            // Fills the email and password into text fields 0 and 1 and an optional username into
            // field 2. It then presses the last button with the given text, waits for the answer
            // and returns the screen.
            string Submit(string email, string password, string button, string username = null)
            {
                p.Do("type 0 " + email, "type 1 " + password);
                if (username != null) p.Do("type 2 " + username);
                Cloud.PressLast(p, button);
                return p.Do("wait", "screen");
            }
            Assert.Contains("password needs at least 8 characters", Submit("ann@example.com", "short", "Create Account"));
            // "a!" breaks the username rule even with a valid password.
            Assert.Contains("usernames are 3–20 characters", Submit("ann@example.com", "longenough", "Create Account", "a!"));
            string signedIn = Submit("ann@example.com", "longenough", "Create Account", "ann_b");
            Assert.Contains("SIGNED IN", signedIn);
            Assert.Contains("label: ann_b", signedIn);

            p.Do("press Change", "type 0 ann_c", "press Save", "wait");
            Assert.Contains("label: ann_c", p.Screen());
            p.Do("press Change Password", "type 0 longenough", "type 1 longerstill", "press Save", "wait");
            Assert.Contains("password updated", p.Screen());

            p.Do("press Sign Out…", "press Sign Out");
            Assert.Contains("Account — Sign In / Create", p.Do("press ×", "screen"));
            p.Do("press Account", "press Create Account");
            Assert.Contains("that email already has an account", Submit("ann@example.com", "longenough", "Create Account"));
            p.Do("press Sign In");
            // The old password is refused after the change. The new one signs in and brings back
            // the username set before signing out.
            Assert.Contains("wrong email or password", Submit("ann@example.com", "longenough", "Sign In"));
            p.Do("press Forgot password?", "wait");
            Assert.Contains("If that address has an account, a reset link is on its way.", p.Screen());
            Assert.Contains("SIGNED IN", Submit("ann@example.com", "longerstill", "Sign In"));
            Assert.Contains("label: ann_c", p.Do("wait", "screen"));
        }

        [Fact]
        public void DisablingStopsTheSyncAndDeletingRemovesTheAccountAndItsTowers()
        {
            var p = Cloud.Player(_server);
            Cloud.Enable(p);
            string slot = Cloud.NewTowerSaved(p);
            p = p.Restart();
            Assert.Contains("optional — keeps your towers in the cloud", p.Do("press Settings", "press Disable", "screen"));
            p.Do("press Close Settings", "press CONTINUE", "seconds 1");
            Cloud.Save(p);
            // With sync disabled the save stays local, so the slot and the server both stay at
            // revision 1.
            Assert.Equal(1, SaveManager.ReadMeta(slot).cloudRev);
            Assert.Contains("\"headRev\":1", Cloud.Get(_server, "/v1/towers"));

            p = p.Restart();
            p.Do("press Settings", "press Enable Cloud Sync", "wait", "press Delete Cloud Data…");
            Assert.Contains("Delete cloud account + uploaded towers?", p.Screen());
            // The access token is kept before deletion so it can be replayed below.
            string token = Cloud.Pref("tt_cloud_access");
            Assert.Contains("button: Enable Cloud Sync", p.Do("press Delete", "wait", "screen"));
            Assert.Equal("", SaveManager.ReadMeta(slot).cloudTowerId);
            p.Do("press Enable Cloud Sync", "wait");
            // A new guest sees an empty global population board after the deletion.
            Assert.Contains("\"entries\":[]", Cloud.Get(_server, "/v1/leaderboard?metric=population&scope=global"));
            // The old token is put back in the prefs so Get sends it, and the server now answers
            // 401 for it.
            PlayerPrefs.SetString("tt_cloud_access", token);
            Assert.StartsWith("401 ", Cloud.Get(_server, "/v1/me"));
        }
    }
}
