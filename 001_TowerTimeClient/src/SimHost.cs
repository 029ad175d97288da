using System;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// Drives the sim on the app clock: the world ticks at a fixed 20 per
    /// second times the speed multiplier (0 = paused, 1 = real time,
    /// 2 = double, up to 4), with a catch-up cap so a backgrounded or starved
    /// phone doesn't try to spin through an hour of frame hitches in one go.
    ///
    /// After any tick or view change it captures a fresh render snapshot of
    /// the visible area for the renderer.
    /// </summary>
    public sealed class SimHost : MonoBehaviour
    {
        public const float BaseTicksPerSecond = 20f;
        /// <summary>
        /// At 20 ticks per second one tick is 0.05 s, so 8 ticks is 0.4 s of world; at speed 4 a 60
        /// fps frame needs about 1.3 ticks, well under the cap.
        /// </summary>
        public const int MaxCatchUpTicksPerFrame = 8;   // 0.4 s of world per frame
        public const int MaxSnapshotPeople = 768;

        // clock control (toggled by the speed menu)
        static readonly int[] SpeedSteps = { 0, 1, 2, 4 };
        int _speedIndex = 1;
        public int Speed => SpeedSteps[_speedIndex];
        public int SpeedIndex => _speedIndex;
        public bool Paused => Speed == 0;

        /// <summary>A command the sim rejected. The player hears about these — silently eating a spent purchase reads as the game taking money for nothing.</summary>
        public string LastCommandError { get; private set; }
        public float LastCommandErrorTime { get; private set; }

        Bootstrap _boot;
        float _accumulator;
        bool _commandsPending = true;
        bool _viewDirty = true;
        int _floorMin = -2, _floorMax = 24, _cellMin = -8, _cellMax = 96;

        public SimWorld World => _boot != null ? _boot.World : null;
        public RenderSnapshot Snapshot { get; private set; }
        public int Version { get; private set; }

        public event Action<SimCommand, CommandResult> CommandApplied;

        public void Init(Bootstrap boot) => _boot = boot;

        public void SetSpeedIndex(int index)
        {
            _speedIndex = Mathf.Clamp(index, 0, SpeedSteps.Length - 1);
            // Starting fresh on resume keeps time built up before the change from turning into a
            // burst of ticks; pausing leaves the accumulator as it is.
            if (Speed > 0) _accumulator = 0f;
        }

        public void CycleSpeed() => SetSpeedIndex((_speedIndex + 1) % SpeedSteps.Length);

        /// <summary>Pause toggle: stop ↔ real time.</summary>
        public void TogglePause() => SetSpeedIndex(Speed == 0 ? 1 : 0);

        /// <summary>The visible area, in floors and tower cells (padded by the caller).</summary>
        public void SetViewRect(int floorMin, int floorMax, int cellMin, int cellMax)
        {
            if (floorMin == _floorMin && floorMax == _floorMax && cellMin == _cellMin && cellMax == _cellMax) return;
            _floorMin = floorMin; _floorMax = floorMax; _cellMin = cellMin; _cellMax = cellMax;
            _viewDirty = true;
        }

        public void EnqueueCommand(in SimCommand cmd)
        {
            var world = World;
            if (world == null) return;
            world.Enqueue(cmd);
            _commandsPending = true;   // process immediately even when paused
        }

        /// <summary>Call after Bootstrap.ReplaceWorld so the host follows the new world.</summary>
        public void NotifyWorldReplaced()
        {
            _accumulator = 0f;
            // Commands queued on the old world no longer need stepping, and a null Snapshot forces
            // a fresh capture on the next Update even with no ticks.
            _commandsPending = false;
            _viewDirty = true;
            Snapshot = null;
        }

        void Update()
        {
            var world = World;
            if (world == null) return;

            int steps = 0;
            if (Speed > 0)
            {
                // Scaled by Speed, so ticks per frame grow with speed while each tick stays 0.05 s
                // of world time.
                _accumulator += Time.deltaTime * Speed;
                float stepSeconds = 1f / BaseTicksPerSecond;
                while (_accumulator >= stepSeconds && steps < MaxCatchUpTicksPerFrame)
                {
                    world.Step();
                    CollectCommandErrors(world);
                    steps++;
                    _accumulator -= stepSeconds;
                }
                // a resource hiccup: drop the backlog rather than race to catch up
                if (_accumulator > stepSeconds) _accumulator = stepSeconds;
            }
            else if (_commandsPending)
            {
                world.Step();
                CollectCommandErrors(world);
                steps++;
            }
            // Cleared on every frame, also when running, since the timed ticks above have already
            // processed the queue.
            _commandsPending = false;

            if (steps > 0 || _viewDirty || Snapshot == null)
            {
                Snapshot = world.CaptureSnapshot(new SnapshotRequest(_floorMin, _floorMax, _cellMin, _cellMax,
                    MaxSnapshotPeople, includePeople: true, includeAggregates: true));
                Version++;
                _viewDirty = false;
            }
        }

        void CollectCommandErrors(SimWorld world)
        {
            var results = world.LastResults;
            for (int i = 0; i < results.Count; i++)
            {
                var (cmd, result) = results[i];
                // Only the latest failure is kept; several rejections in one tick leave only the
                // last one shown.
                if (!result.Handled) SetError(cmd.Kind + ": unhandled command");
                else if (!result.Ok) SetError(DescribeFailure(cmd.Kind, result.Fail));
                // Fires for every result, including successes, after the error text is set.
                CommandApplied?.Invoke(cmd, result);
            }
        }

        /// <summary>
        /// What went wrong, in the player's terms — kind first, reason second, so a
        /// rejected elevator reads as an elevator, not as "invalid position".
        /// </summary>
        static string DescribeFailure(CommandKind kind, BuildFail fail)
        {
            string reason = fail switch
            {
                BuildFail.NotUnlocked => "it isn't unlocked yet — raise your star rating.",
                BuildFail.InsufficientFunds => "you can't afford it.",
                BuildFail.OutOfBounds => "that's outside the tower's buildable area.",
                BuildFail.OverlapFacility => "something's already built there.",
                BuildFail.OverlapTransit => "an elevator or stairway is in the way.",
                BuildFail.NoSupport => "there's no floor beneath it — extend the floor below first.",
                BuildFail.PlacementRule => "it can't go there.",
                BuildFail.LimitReached => "you've reached the limit for these.",
                BuildFail.NotFound => "it isn't there anymore.",
                BuildFail.NotAllowed => "that isn't allowed here.",
                BuildFail.BadArgument => "that placement isn't valid.",
                BuildFail.MustBeGroundFloor => "it must sit on the ground floor.",
                BuildFail.MustBeAboveGround => "it must be above ground.",
                BuildFail.MustBeUnderground => "it must be underground (a basement floor).",
                BuildFail.MustBeSkyLobbyFloor => "it only fits on a sky-lobby floor.",
                BuildFail.MustBeNearTop => "it must be near the top of the tower.",
                BuildFail.NeedsOpenBelow => "it needs open space directly below it.",
                BuildFail.MustTouchSameKind => "it must be placed next to another of the same kind.",
                BuildFail.NeedsLobbyFirst => "build a ground-floor lobby first.",
                BuildFail.NeedsParkingRamp => "a parking ramp has to reach down to this level first.",
                BuildFail.MustConnectToLobby => "it has to connect to the existing lobby.",
                BuildFail.ExpressNoBasement => "express elevators can't reach underground floors.",
                BuildFail.CommercialZoneOnly => "escalators only connect shop and food floors.",
                _ => fail.ToString(),
            };
            string what = kind switch
            {
                CommandKind.ExtendFloor or CommandKind.Build => "Can't build that",
                CommandKind.BuildShaft => "Can't build the elevator",
                CommandKind.ExtendShaft => "Can't extend the elevator",
                CommandKind.AddCar => "Can't add a car",
                CommandKind.Demolish or CommandKind.RemoveShaft or CommandKind.RemoveCar or CommandKind.ShrinkShaft => "Can't remove that",
                _ => "That didn't work",
            };
            return what + " — " + reason;
        }

        void SetError(string message)
        {
            LastCommandError = message;
            LastCommandErrorTime = Time.unscaledTime;
            Debug.LogWarning("[TowerTime] " + message);
        }

    }
}
