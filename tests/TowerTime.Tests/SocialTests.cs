/*
 * Tests the client's social features end to end. Each test drives one or more PlayerDriver
 * sessions with scripted UI commands and checks the screen text against a CloudServer. Since xUnit
 * makes a new class instance per test, each test gets its own server, started in the constructor
 * and stopped in Dispose. Cloud helpers create and enable players. Restart returns a new driver,
 * so later checks see what a fresh session loads from the server and prefs. Tests in the "Player"
 * collection never run at the same time as each other, which matters because they share
 * PlayerDriver.Boot and the clipboard.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TowerTime.Client;
using TowerTime.Stubs;
using UnityEngine;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>Issue 7: the leaderboard, the Social screen and visits, two data folders as two players on one stand-in server.</summary>
    [Collection("Player")]
    public class SocialTests : IDisposable
    {
        readonly CloudServer _server = new CloudServer();

        public SocialTests() { _server.Start(0); }

        public void Dispose() => _server.Stop();

        /// <summary>Publishes the cloud-saved tower being played from the bar's Social chip; returns what the tab says.</summary>
        static string Publish(PlayerDriver p, string title)
        {
            // The script opens Social, waits a frame, opens Publish, types the title into field 0,
            // publishes and waits for the reply. The screen is captured before × closes the tab,
            // so the status message is part of the result.
            p.Do("press Social", "frames 1", "press Publish", "type 0 " + title, "press Publish Snapshot", "wait");
            string s = p.Screen();
            p.Do("press ×");
            return s;
        }

        /// <summary>A player with a cloud tower saved and published; returns its friend code, read off Social → Friends.</summary>
        PlayerDriver Publisher(out string code, params string[] titles)
        {
            var p = Cloud.Player(_server);
            Cloud.Enable(p);
            Cloud.NewTowerSaved(p);
            // The titles are published in order, so the last one is the newest snapshot.
            foreach (var t in titles) Publish(p, t);
            // The friend code is read in a restarted session, so it comes from what the server
            // returns.
            p = p.Restart();
            string s = p.Do("press Social", "wait", "screen");
            // Takes the first TT-XXXX-XXXX match on screen; the value is empty if none is shown.
            code = Regex.Match(s, "TT-[A-Z0-9]{4}-[A-Z0-9]{4}").Value;
            p.Do("press ×");
            return p;
        }

        [Fact]
        public void APlayedCloudTowerIsPublishedFourTimesADayWithItsLink()
        {
            var p = Cloud.Player(_server);
            Cloud.Enable(p);
            p.Do("press New Tower", "frames 2");
            // A tower that is not yet saved to the cloud shows Gallery on the Social tab but no
            // Publish button.
            string unlinked = p.Do("press Social", "frames 1", "screen");
            Assert.Contains("button: Gallery", unlinked);
            Assert.DoesNotContain("button: Publish", unlinked);
            p.Do("press ×");
            Cloud.Save(p);

            Assert.Contains("published + replay-verified — it's live in the gallery", Publish(p, "Morning"));
            for (int i = 2; i <= 4; i++) Assert.Contains("published + replay-verified", Publish(p, "Take " + i));
            // The first four publishes succeed, and the fifth on the same day is refused.
            Assert.Contains("publish limit reached (4/day) — try again tomorrow", Publish(p, "Fifth"));

            string id = Cloud.Pref("tt_last_pub_id");
            // Publish recalls the last published title, Take 4, together with its sharing scope.
            Assert.Contains("“Take 4” — anyone with the link", p.Do("press Social", "frames 1", "press Publish", "screen"));
            Assert.Contains("link copied", p.Do("press Copy Link", "screen"));
            // The copied link is built from the snapshot id stored in the preferences.
            Assert.Equal(CloudSync.ShareUrl(id), GUIUtility.systemCopyBuffer);
            Assert.Contains("\"title\":\"Take 4\"", Cloud.Get(_server, "/v1/snapshots/" + id));
        }

        [Fact]
        public void AFriendIsAddedByCodeVisitedRemovedAndBlocked()
        {
            var a = Publisher(out string code, "Sunrise");
            a.Do("press Social", "wait");
            Assert.Contains("code copied", a.Do("press Copy", "screen"));
            Assert.Equal(code, GUIUtility.systemCopyBuffer);

            var b = Cloud.Player(_server);
            Cloud.Enable(b);
            b.Do("press Social", "wait");
            // Types the code into field 0, presses Add, and returns the screen.
            string Add(string c) => b.Do("type 0 " + c, "press Add", "wait", "screen");
            // A malformed code and a well-formed but unknown code get different messages.
            Assert.Contains("that code doesn't look right — the format is TT-XXXX-XXXX", Add("ABCDEFGH"));
            Assert.Contains("no player has that code — double-check it", Add("TT-2345-6789"));
            string added = Add(code);
            Assert.Contains("now following Builder-1001", added);
            Assert.Contains("label: Builder-1001 | “Sunrise” · ★1 · 0 pop", added);

            Assert.Contains("VISITING — Builder-1001's “Sunrise”", b.Do("press Visit", "wait", "frames 1", "screen"));
            Assert.Contains("button: New Tower", b.Do("press Exit Visit", "frames 1", "screen"));

            // Remove empties the friends list.
            b.Do("press Social", "wait", "press Remove", "wait");
            Assert.Contains("nobody yet", b.Screen());
            Add(code);
            // The first Block press only asks for confirmation; the second press carries it out.
            b.Do("press Block");
            Assert.Contains("Block Builder-1001? They vanish from your lists both ways.", b.Screen());
            string blocked = b.Do("press Block", "wait", "screen");
            Assert.Contains("blocked", blocked);
            Assert.Contains("nobody yet", blocked);
            // Once a player is blocked, adding them again by code is refused.
            Assert.Contains("you can't add this player", Add(code));
        }

        [Fact]
        public void AVisitIsReadOnlyTakesReactionsAndReturnsToOnesOwnTower()
        {
            Publisher(out _, "Sunrise");
            var b = Cloud.Player(_server);
            Cloud.Enable(b);
            Cloud.NewTowerSaved(b);
            // The reference to the player's own world is kept so that identity can be checked
            // after the visit.
            var own = PlayerDriver.Boot.World;

            string visit = b.Do("press Social", "press Gallery", "wait", "press Visit", "wait", "frames 1", "screen");
            Assert.Contains("VISITING — Builder-1001's “Sunrise”", visit);
            Assert.DoesNotContain("button: Build", visit);
            // A visit loads a different world object, and the page shows no Build button.
            Assert.NotSame(own, PlayerDriver.Boot.World);
            Assert.Contains("button: ✓ Applaud (1)", b.Do("press Applaud", "wait", "screen"));
            string wow = b.Do("press Wow", "wait", "screen");
            Assert.Contains("button: ✓ Wow (1)", wow);
            // Choosing Wow takes the check off Applaud, so the visitor holds one reaction at a
            // time.
            Assert.Contains("button: Applaud  @", wow);
            Assert.Contains("button: ✓ Roach (1)", b.Do("press Roach", "wait", "screen"));
            Assert.Contains("button: Copied ✓", b.Do("press Copy Link", "screen"));
            // The link is for s1, the only snapshot published on this test's server.
            Assert.Equal(CloudSync.ShareUrl("s1"), GUIUtility.systemCopyBuffer);

            string back = b.Do("press Exit Visit", "frames 1", "screen");
            // Leaving the visit puts back the very same world object.
            Assert.Same(own, PlayerDriver.Boot.World);
            Assert.Contains("button: Build", back);
            Assert.DoesNotContain("VISITING", back);
        }

        [Fact]
        public void TheGalleryPagesAndTheFeedShowsAFriendsPublishAndAReactionUntilSeen()
        {
            // With one item per page, the three snapshots need two Load more presses.
            _server.PageSize = 1;
            var a = Publisher(out string code, "Sunrise", "Sunset");
            var b = Cloud.Player(_server);
            Cloud.Enable(b);
            Cloud.NewTowerSaved(b);
            Publish(b, "Noon");
            b = b.Restart();
            // b follows a by code, so a's activity reaches b's feed.
            b.Do("press Social", "wait", "type 0 " + code, "press Add", "wait", "press ×");

            a = a.Restart();
            string page = a.Do("press Social", "press Gallery", "wait", "screen");
            Assert.Contains("“Noon”", page);
            // The first page holds Noon but not Sunset; after both Load more presses, every
            // snapshot is listed and the button is gone.
            Assert.DoesNotContain("“Sunset”", page);
            page = a.Do("press Load more", "wait", "press Load more", "wait", "screen");
            Assert.Contains("“Sunset”", page);
            Assert.Contains("“Sunrise” | by Builder-1001 · ★1 · 0 pop · $1m · verified", page);
            Assert.DoesNotContain("button: Load more", page);
            // a visits the snapshot behind the first Visit button and applauds it.
            a.Do("press Visit", "wait", "press Applaud", "wait", "press Exit Visit", "frames 1");

            b = b.Restart();
            // After restarting, b sees an unseen count of 3 on the Social chip and the Feed
            // button.
            Assert.Contains("button: Social · 3", b.Do("wait", "screen"));
            b.Do("press CONTINUE", "wait");
            Assert.Contains("button: Feed · 3", b.Screen());
            b.Do("press Feed · 3", "frames 1");
            string feed = Cloud.PressLast(b, "Feed · 3") + b.Do("wait", "screen");
            Assert.Contains("Builder-1001 reacted applaud to “Noon”", feed);
            Assert.Contains("Builder-1001 published “Sunset”", feed);
            // Opening the feed clears the count, and it stays cleared after another restart.
            Assert.Contains("button: Social  @", b.Do("press ×", "screen"));
            b = b.Restart();
            Assert.Contains("button: Social  @", b.Do("wait", "screen"));
        }

        [Fact]
        public void TheLeaderboardRanksByEachMetricInBothScopesAndARowOpensAVisit()
        {
            _server.PageSize = 1;
            var a = Cloud.Player(_server);
            Cloud.Enable(a);
            // a plays the Sample tower, so a's row outranks b's new tower on population, funds and
            // stars.
            a.Do("press Sample", "frames 1");
            Cloud.Save(a);
            Publish(a, "Skyline");
            var b = Cloud.Player(_server);
            Cloud.Enable(b);
            Cloud.NewTowerSaved(b);
            b = b.Restart();

            // One row a page: the Sample's tower above the new one, then Load more brings the second.
            void Ranks(string metric, string first, string second)
            {
                string page = b.Do("press " + metric, "wait", "screen");
                Assert.Matches("label: Builder-1001 \\| My Tower · “Skyline”  @.*\\n.*label: " + first + " \\| ★★  @", page);
                Assert.DoesNotContain("Builder-1002", page);
                page = b.Do("press Load more", "wait", "screen");
                Assert.Matches("label: Builder-1002 \\(you\\) \\| My Tower  @.*\\n.*label: " + second + " \\| ★  @", page);
                Assert.DoesNotContain("button: Load more", page);
            }
            b.Do("press Leaderboard", "wait");
            Ranks("Population", "[1-9][0-9]* pop", "0 pop");
            Ranks("Funds", "\\$[0-9.]+m", "\\$1m");
            Ranks("Stars", "★2", "★1");
            // The Friends scope shows only b, because b follows nobody.
            string friends = b.Do("press Friends", "wait", "screen");
            Assert.Contains("Builder-1002 (you)", friends);
            Assert.DoesNotContain("Builder-1001", friends);

            b.Do("press Global", "wait");
            // The Global row for Builder-1001 is clicked at its centre, which opens a visit to
            // Skyline.
            var row = StandIn.Controls.First(c => c.Text.StartsWith("Builder-1001")).Rect;
            Assert.Contains("VISITING — Builder-1001's “Skyline”", b.Do($"click {row.x + row.width / 2} {row.y + row.height / 2}", "wait", "frames 1", "screen"));
        }
    }
}
