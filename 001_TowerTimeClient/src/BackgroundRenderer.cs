using System.Collections.Generic;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// The scenery around the tower: a sky panel behind everything, cloud puffs, two parallax
    /// skyline panels, and a tiled ground panel below ground level that stays under the tower
    /// when the camera pans down. The sky follows the sim's day/night and weather; clouds drift
    /// in wall time and wrap across a band around the camera.
    ///
    /// Also owns the roof dressing (antenna / HVAC / water tank + the per-floor ladders) and the
    /// sky life — a hot-air balloon on about one day in four, a blimp on about one day in eight,
    /// an occasional bird flock, and a shooting star at night. The life is NOT sim state: each
    /// quantity derives from DayIndex with its own salt, so it stays clear of every random stream
    /// and is replay-safe. All of it advances by unscaled wall seconds.
    ///
    /// Per-cloud and per-day values are derived once, and every dress prop is created lazily
    /// once (hidden until needed).
    /// </summary>
    public sealed class BackgroundRenderer : MonoBehaviour
    {
        /// <summary>
        /// Sorting orders run from back to front: sky -300, stars -295, far skyline -290, near
        /// skyline -280, clouds -250, sky life -245, rain -240, ground -200, sheen -199, roof dress
        /// 5. The declaration order here does not match the draw order.
        /// </summary>
        private const int OrderSky = -300;
        private const int OrderSkyline = -280;
        private const int OrderCloud = -250;
        private const int OrderGround = -200;
        private const int OrderSkylineFar = -290;
        private const int OrderStars = -295;
        private const int OrderRain = -240;
        private const int OrderSkyLife = -245;
        private const int OrderSheen = -199; // wet-sidewalk sheen — just above the ground panel
        private const int OrderRoof = 5;     // roof dress — just above TopCap so it never hides
        private const float SkylineParallax = 0.4f;
        private const float SkylineFarParallax = 0.25f;
        /// <summary>
        /// This must equal the ground sprite's height in world units (512 px at 8 px/unit = 64) and
        /// the sky gradient's height (GradH px at 1 px/unit = 64). Both panels are scaled by
        /// dividing by it.
        /// </summary>
        private const float EarthDepth = 64f;    // ground panel depth in world units
        private const float EarthTileW = 16f;
        /// <summary>
        /// Also the pixel height of the far skyline texture, which gives 64 / 8 = 8 world units.
        /// </summary>
        private const int GradH = 64;     // vertical-gradient texture height
        private const int CloudCount = 22;
        private const int BirdMax = 5;     // flock ceiling of the day-life derivation
        private const float SkyFloor = 8f; // lowest cloud height
        private const float SkyCeil = 60f;

        private SimHost? _host;
        private SpriteDatabase? _db;
        private Camera? _cam;
        private SpriteRenderer? _sky;
        private SpriteRenderer? _ground;
        private SpriteRenderer? _skyline;
        private SpriteRenderer? _skylineFar;
        private Sprite? _skyDay;
        private Sprite? _skyNight;
        private Sprite? _groundSprite;
        private Sprite? _skylineSprite;
        private Sprite? _skylineFarSprite;
        private bool _isDay = true;
        private SpriteRenderer? _rain;
        private Sprite? _rainSprite;
        private float _rainScroll;
        private SpriteRenderer? _sheen; // wet-street sheen, shown while raining
        /// <summary>
        /// int.MinValue forces DeriveSkyLife on the first frame that has a snapshot.
        /// </summary>
        private int _skyLifeDay = int.MinValue; // DayIndex the landmarks were derived for — our own cache, not a determinism input
        private bool _haveDayState;
        private bool _balloonToday;
        private bool _blimpToday;
        private int _birdCount;
        private float _balloonY, _balloonSpeed, _balloonPhase;
        private float _blimpY, _blimpSpeed, _blimpPhase;
        private float _birdY, _birdSpeed, _birdPhase;
        /// <summary>
        /// Sized to BirdMax (5); DeriveSkyLife fills all five entries every time.
        /// </summary>
        private readonly float[] _birdDx = new float[BirdMax];
        private readonly float[] _birdDy = new float[BirdMax];
        private SpriteRenderer? _balloon, _blimp;
        private SpriteRenderer[]? _birds;
        private Sprite? _bird0, _bird1;
        /// <summary>
        /// int.MinValue never matches a real key, so the first night slice is always tested.
        /// </summary>
        private int _starKey = int.MinValue; // day*16 + tickOfDay/150 — "this tick has been chance-tested"
        private SpriteRenderer? _star;
        private Vector2 _starFrom, _starVel;
        private float _starT = 1f; // 0..1 across the streak; >= 1 = idle
        private SpriteRenderer? _hvac, _antenna, _tank;
        /// <summary>
        /// int.MinValue means "no dress built". Any real GridVersion differs from it, so the first
        /// snapshot triggers a rebuild.
        /// </summary>
        private int _dressVersion = int.MinValue;
        private bool _dressDay = true;
        private readonly List<SpriteRenderer> _ladders = new();
        private int _laddersUsed;
        private Sprite? _hvacF0, _hvacF1, _antennaF0, _antennaF1; // hvac two-state spin / antenna two flash sprites
        private SpriteRenderer? _stars;
        private Sprite? _starsA, _starsB; // night starfield twinkle pair — swapped at 1.6 Hz
        private const float StarTileW = 32f;
        private const float StarFloor = 10f; // stars only start above this height

        /// <param name="db">Sprite database supplying the sky-life and roof-dress sprites; null leaves them out.</param>
        public void Init(SpriteDatabase? db = null)
        {
            _db = db;
            // Camera.main can still be null here; LateUpdate retries until a camera exists.
            _cam = Camera.main;
            // Both sky sprites are 1 px wide and GradH px tall at 1 px/unit, so one unit of scale
            // equals one world unit. The pivot is bottom-centre, so the sky grows upward from y =
            // 0.
            _skyDay = MakeVGradient(new Color(0.55f, 0.7f, 0.88f), new Color(0.16f, 0.22f, 0.42f), new Vector2(0.5f, 0f));
            _skyNight = MakeVGradient(new Color(0.1f, 0.13f, 0.26f), new Color(0.02f, 0.03f, 0.09f), new Vector2(0.5f, 0f));
            _groundSprite = MakeEarth();
            _sky = MakeRenderer("Sky", OrderSky, _skyDay);
            _ground = MakeRenderer("Ground", OrderGround, _groundSprite);
            // Tiled draw mode makes `size` repeat the texture instead of stretching it, which is
            // what lets the ground widen without smearing.
            _ground.drawMode = SpriteDrawMode.Tiled;
            _ground.tileMode = SpriteTileMode.Continuous;
            _skylineFarSprite = MakeSkyline(0x51F15EED, GradH);
            _skylineFar = MakeRenderer("SkylineFar", OrderSkylineFar, _skylineFarSprite);
            _skylineFar.drawMode = SpriteDrawMode.Tiled;
            _skylineFar.tileMode = SpriteTileMode.Continuous;
            _skylineSprite = MakeSkyline(0x9E3779B9, 104);
            _skyline = MakeRenderer("Skyline", OrderSkyline, _skylineSprite);
            _skyline.drawMode = SpriteDrawMode.Tiled;
            _skyline.tileMode = SpriteTileMode.Continuous; // widened in sprite-local space so it wraps
            _rainSprite = MakeRain();
            _rain = MakeRenderer("Rain", OrderRain, _rainSprite);
            _rain.drawMode = SpriteDrawMode.Tiled;
            _rain.tileMode = SpriteTileMode.Continuous;
            _rain.enabled = false;
            var cloudLayers = new[] { // index 0 smallest
                MakeCumulus(48, 22, 3, 0xC0FFEEu + 0xDB7u), MakeCumulus(80, 32, 4, 0xC0FFEEu + 0xDC9u), MakeCumulus(128, 48, 6, 0xC0FFEEu + 0xDDBu),
            };
            // Per-cloud values come from fixed-seed Hash01, so every session lays out the same
            // clouds.
            for (var i = 0; i < CloudCount; i++)
            {
                var u = Hash01(i * 71 + 19);
                // u < 0.4 gives the smallest puff and u < 0.75 the medium one. That splits roughly
                // 40% / 35% / 25% from small to large.
                var layer = u < 0.4f ? 0 : u < 0.75f ? 1 : 2;
                var cloud = MakeRenderer("Cloud" + i, OrderCloud, cloudLayers[layer]);
                _clouds.Add(cloud);
                var speedU = Hash01(i * 17 + 3);
                var yU = Hash01(i * 31 + 7);
                var scaleU = Hash01(i * 53 + 11);
                // yU covers 0..1, so cloud heights cover SkyFloor..SkyFloor+52 = 8..60, matching
                // SkyCeil.
                _cloudY[i] = SkyFloor + yU * 52f;
                // The base speed is 0.12..0.32 units/s. Medium clouds are slowed to 75% and large
                // ones to 50%, so the bigger puffs read as farther away.
                _cloudSpeed[i] = (0.12f + speedU * 0.2f) * (layer == 2 ? 0.5f : layer == 1 ? 0.75f : 1f); // units/s
                // The starting phase is spread over 0..1000 so clouds don't start bunched.
                // Mathf.Repeat later folds it into the cloud band.
                _cloudPhase[i] = speedU * 1000f;
                _cloudScale[i] = 0.85f + scaleU * 0.35f;
            }

            _sheen = MakeRenderer("GroundSheen", OrderSheen, MakeSheen());
            _sheen.enabled = false;
            var balloonSprite = _db != null ? _db.Get("fx.sky.balloon") : null;
            if (balloonSprite != null) { _balloon = MakeHidden("SkyBalloon", OrderSkyLife, balloonSprite); }
            var blimpSprite = _db != null ? _db.Get("fx.sky.blimp") : null;
            if (blimpSprite != null) { _blimp = MakeHidden("SkyBlimp", OrderSkyLife, blimpSprite); }
            _bird0 = _db != null ? _db.Get("fx.sky.bird0") : null;
            _bird1 = _db != null ? _db.Get("fx.sky.bird1") : null;
            if (_bird0 != null && _bird1 != null)
            {
                // Birds are only created when both flap frames exist, because UpdateSkyLife
                // alternates between them.
                _birds = new SpriteRenderer[BirdMax];
                for (var i = 0; i < BirdMax; i++) { _birds[i] = MakeHidden("SkyBird" + i, OrderSkyLife, _bird0); }
            }
            var starSprite = _db != null ? _db.Get("fx.sky.star") : null;
            if (starSprite != null) { _star = MakeHidden("ShootingStar", OrderSkyLife, starSprite); }
            var hvacSprite = _db != null ? _db.Get("fx.roof.hvac") : null;
            if (hvacSprite != null) { _hvac = MakeHidden("RoofHvac", OrderRoof, hvacSprite); }
            var antennaSprite = _db != null ? _db.Get("fx.roof.antenna") : null;
            if (antennaSprite != null) { _antenna = MakeHidden("RoofAntenna", OrderRoof, antennaSprite); }
            var tankSprite = _db != null ? _db.Get("fx.roof.watertank") : null;
            if (tankSprite != null) { _tank = MakeHidden("RoofWaterTank", OrderRoof, tankSprite); }
            // The first HVAC and antenna frames are the base sprites. The second frames may be
            // null, and then the animation in LateUpdate is skipped.
            _hvacF0 = hvacSprite;
            _hvacF1 = _db != null ? _db.Get("fx.roof.hvac.f1") : null;
            _antennaF0 = antennaSprite;
            _antennaF1 = _db != null ? _db.Get("fx.roof.antenna.f1") : null;
            // Phases 0 and 1 share star positions, so swapping sprites only changes brightness.
            _starsA = MakeStars(0);
            _starsB = MakeStars(1);
            _stars = MakeRenderer("Stars", OrderStars, _starsA);
            _stars.drawMode = SpriteDrawMode.Tiled;
            _stars.tileMode = SpriteTileMode.Continuous;
            _stars.enabled = false;
        }

        private static SpriteRenderer MakeHidden(string name, int order, Sprite sprite)
        {
            var r = MakeRenderer(name, order, sprite);
            r.enabled = false;
            return r;
        }

        /// <summary>Wires the host whose snapshot drives the scene (clock/weather/roof dress).</summary>
        public void SetHost(SimHost host)
        {
            _host = host;
        }

        private void LateUpdate()
        {
            if (_cam == null)
            {
                _cam = Camera.main;
                if (_cam == null) { return; }
            }

            // Without a host or snapshot the scene defaults to daytime and no rain.
            var day = _host == null || _host.Snapshot == null || SnapshotRenderer.IsDayTime(_host.Snapshot.Time);
            var raining = _host != null && _host.Snapshot != null && _host.Snapshot.Weather == WeatherKind.Rain;
            // The sky sprite is swapped only when the day flag changes. _haveDayState makes sure
            // the first frame assigns it even though _isDay starts true.
            if (!_haveDayState || day != _isDay)
            {
                _haveDayState = true;
                _isDay = day;
                // The `!` assumes Init ran before the first LateUpdate.
                _sky!.sprite = day ? _skyDay : _skyNight;
            }

            _sky!.color = raining ? new Color(0.62f, 0.66f, 0.72f, 1f) : Color.white; // gray wash over the sky
            _ground!.color = raining
                ? (day ? new Color(0.7f, 0.75f, 0.86f, 1f) : new Color(0.38f, 0.41f, 0.52f, 1f)) // cool gray dirt in the storm
                : (day ? Color.white : new Color(0.55f, 0.55f, 0.6f, 1f));

            var halfH = _cam.orthographicSize;
            var halfW = halfH * _cam.aspect;
            var center = _cam.transform.position;
            var camTop = center.y + halfH;
            var camBot = center.y - halfH;
            // Horizontal panels cover 1.5× the view width, so the edges stay off-screen. Example:
            // halfW 10 gives span 30.
            var span = halfW * 2f * 1.5f;

            // Sky panel: anchored at ground level, stretched to reach above the view.
            var skyTop = Mathf.Max(camTop, 0f) + 12f;
            _sky!.transform.position = new Vector3(center.x, 0f, 0f);
            // X scale is span because the sprite is 1 unit wide. Y scale divides by 64, the
            // sprite's world height. Example: camTop 40 gives skyTop 52, scale 0.8125, and a
            // panel 52 units tall.
            _sky.transform.localScale = new Vector3(span, skyTop / EarthDepth, 1f);

            // Ground panel: stretched to reach below the view when the camera pans underground,
            // tiled around the camera — snapped to whole tiles so the pattern never crawls as it pans.
            var groundDepth = Mathf.Max(-camBot, 0f) + 12f;
            // Clamped to at least 1, so the ground is never shallower than its native 64 units.
            var groundScaleY = Mathf.Max(1f, groundDepth / EarthDepth);
            // The position snaps to a multiple of 16 units, and the half-span rounds up to whole
            // tiles. Example: center.x 21, halfW 10 gives tileX 16 and (5 + 15 + 4) / 16 → 2
            // tiles, so half-span 32 and width 64.
            var groundTileX = Mathf.Round(center.x / EarthTileW) * EarthTileW;
            var groundHalfSpan = Mathf.Ceil((Mathf.Abs(center.x - groundTileX) + halfW * 1.5f + 4f) / EarthTileW) * EarthTileW;
            // Size is set in sprite-local units before scaling. Y stays EarthDepth, so the
            // localScale Y stretches the tiled texture vertically.
            _ground!.size = new Vector2(groundHalfSpan * 2f, EarthDepth);
            _ground.transform.position = new Vector3(groundTileX, 0f, 0f);
            _ground.transform.localScale = new Vector3(1f, groundScaleY, 1f);

            // Skylines: parallax-shifted and widened past the frustum so the tiled sprite always covers the view.
            var skylineCamX = center.x * SkylineParallax;
            // The panel centre trails the camera by (1 − parallax) × center.x. That offset is
            // added to the half-span so the visible edge never runs out. Example: center.x 100,
            // halfW 10 gives camX 40 and half-span 60 + 10 + 8 = 78.
            var skylineHalfSpan = Mathf.Abs(center.x - skylineCamX) + halfW + 8f;
            _skyline!.transform.localScale = Vector3.one;
            // 13 units is the near skyline's own height (104 px at 8 px/unit). The far skyline's 8
            // is 64 px at 8 px/unit, so neither stretches vertically.
            _skyline.size = new Vector2(skylineHalfSpan * 2f, 13f);
            _skyline.transform.position = new Vector3(skylineCamX, 0f, 0f);
            _skyline.color = day ? new Color(0.4f, 0.52f, 0.6f, 1f) : new Color(0.16f, 0.2f, 0.34f, 1f);
            var skylineFarCamX = center.x * SkylineFarParallax;
            var skylineFarHalfSpan = Mathf.Abs(center.x - skylineFarCamX) + halfW + 8f;
            _skylineFar!.transform.localScale = Vector3.one;
            _skylineFar.size = new Vector2(skylineFarHalfSpan * 2f, 8f);
            _skylineFar.transform.position = new Vector3(skylineFarCamX, 0f, 0f);
            _skylineFar.color = day ? new Color(0.55f, 0.66f, 0.76f, 1f) : new Color(0.24f, 0.3f, 0.47f, 1f);

            // Clouds: drift in wall time, wrapping across a band a little wider than the view.
            var cloudSpan = span + 8f;
            // Clouds are hidden entirely while the view is below ground.
            var canSeeSky = camTop > 0f;
            for (var i = 0; i < _clouds.Count; i++)
            {
                var cloud = _clouds[i];
                var cloudY = _cloudY[i];
                // Clouds outside the view, with a 2-unit margin, are disabled and their phase is
                // not advanced, so they resume from where they stopped.
                if (!canSeeSky || cloudY > camTop + 2f || cloudY < camBot - 2f) { cloud.enabled = false; continue; }
                cloud.enabled = true;
                cloud.color = day ? new Color(1f, 1f, 1f, 0.8f) : new Color(0.55f, 0.58f, 0.7f, 0.5f);
                // This uses wall time, so clouds keep moving even when the sim is paused or sped
                // up.
                _cloudPhase[i] += _cloudSpeed[i] * Time.unscaledDeltaTime;
                // Repeat folds the phase into [0, cloudSpan), so a cloud leaving one side
                // re-enters at the other. The band is centred on the camera, so clouds shift with
                // it when it pans.
                var cloudX = center.x - cloudSpan / 2f + Mathf.Repeat(_cloudPhase[i], cloudSpan);
                cloud.transform.localScale = new Vector3(_cloudScale[i], _cloudScale[i], 1f);
                cloud.transform.position = new Vector3(cloudX, cloudY, 0f);
            }

            // Rain panel: continuous diagonal sheet that follows the camera and scrolls slowly; hidden when the view is entirely underground.
            var showRain = raining && camTop > 0f;
            _rain!.enabled = showRain;
            if (showRain)
            {
                _rainScroll += Time.unscaledDeltaTime;
                // Height covers from the view top (or ground) down through a full half-view, plus
                // 12 units of margin.
                var rainH = Mathf.Max(camTop, 0f) + halfH + 12f;
                _rain.size = new Vector2(span, rainH);
                // The 4-unit period equals one rain tile (64 px at 16 px/unit), so each wrap lands
                // on an identical frame and the scroll looks endless. Rain drifts left at 9
                // units/s and moves up 14 units/s in offset.
                var rainStepX = -Mathf.Repeat(_rainScroll * 9f, 4f); // slow diagonal drift, 4 u period
                var rainStepY = Mathf.Repeat(_rainScroll * 14f, 4f);
                // The panel's top edge sits at max(camTop, 0) plus the scroll offset. Its centre
                // is half its height below that.
                _rain.transform.position = new Vector3(center.x + rainStepX, Mathf.Max(camTop, 0f) - rainH * 0.5f + rainStepY, 0f);
                _rain.color = day ? new Color(0.8f, 0.85f, 0.95f, 0.5f) : new Color(0.6f, 0.66f, 0.8f, 0.55f);
            }

            // Wet-sidewalk sheen: a soft highlight just below the surface while raining.
            var showSheen = raining && camBot < 0.6f && camTop > -1f;
            _sheen!.enabled = showSheen;
            if (showSheen)
            {
                // The sheen texture is 4 units wide (64 px at 16 px/unit), so dividing span by 4
                // makes it span units wide.
                _sheen.transform.position = new Vector3(center.x, -0.35f, 0f);
                _sheen.transform.localScale = new Vector3(span / 4f, 1.2f, 1f);
                _sheen.color = day ? new Color(0.85f, 0.92f, 1f, 0.28f) : new Color(0.7f, 0.82f, 1f, 0.34f);
            }

            // Night starfield: tiled from StarFloor up past the view top, hidden by day and in rain.
            // Two texture variants share pixel positions and are swapped at 1.6 Hz for a twinkle.
            var showStars = !day && !raining && camTop > StarFloor;
            _stars!.enabled = showStars;
            if (showStars)
            {
                var starTileX = Mathf.Round(center.x / StarTileW) * StarTileW;
                // Same whole-tile snapping as the ground, with 32-unit tiles.
                var starHalfSpan = Mathf.Ceil((Mathf.Abs(center.x - starTileX) + halfW * 1.5f + 4f) / StarTileW) * StarTileW;
                var starBandH = Mathf.Max(camTop - StarFloor, 0f) + 12f;
                // Floor(t × 1.6) alternates parity, so the sprite flips every 0.625 s.
                _stars.sprite = ((int)(Time.unscaledTime * 1.6f) & 1) == 0 ? _starsA : _starsB;
                _stars.size = new Vector2(starHalfSpan * 2f, starBandH);
                // The stars sprite has a bottom pivot, so the band starts at StarFloor and extends
                // up by starBandH.
                _stars.transform.position = new Vector3(starTileX, StarFloor, 0f);
                _stars.color = new Color(1f, 1f, 1f, 0.85f);
            }

            // Sky life (balloon / blimp / birds / shooting star) + roof dress.
            UpdateSkyLife(center, cloudSpan, camTop, camBot, day, raining);
            UpdateShootingStar(center, camTop, day, raining);
            UpdateRoofDress(day);
            // hvac two-state spin, antenna two-state flash.
            if (_hvac != null && _hvac.enabled && _hvacF1 != null)
            {
                // Flips every 1/6 s.
                _hvac.sprite = ((int)(Time.unscaledTime * 6f) & 1) == 0 ? _hvacF0 : _hvacF1;
            }

            if (_antenna != null && _antenna.enabled && _antennaF1 != null)
            {
                // Frame 0 shows for 1.05 s of every 1.4 s cycle, and frame 1 for the remaining
                // 0.35 s.
                _antenna.sprite = (Time.unscaledTime % 1.4f) < 1.05f ? _antennaF0 : _antennaF1;
            }
        }

        /// <summary>
        /// 32-bit finalizer for the sky-life streams below. NOT a determinism input: no
        /// DayIndex derivation reaches the sim, the snapshot, or any SimCore consumer —
        /// the values are cached per-day and read by the background only. Fixed constants keep them
        /// stable across sessions/machines.
        /// </summary>
        private static uint HashU(uint x)
        {
            x *= 0x9E3779B1u; // golden-ratio spread
            x ^= x >> 13;
            x *= 0x5BD1E995u;
            x ^= x >> 15;
            return x;
        }

        /// <summary>
        /// The low 24 bits divided by 2^24 − 1 give a float in [0, 1], inclusive at both ends.
        /// </summary>
        private static float Hash01U(uint x) => (HashU(x) & 0xFFFFFFu) / 16777215f;

        /// <summary>
        /// Derives DayIndex's life quantities exactly ONCE per DayIndex change:
        /// whether this day has a balloon / blimp / bird flock, plus each one's band,
        /// speed and starting phase, and per-bird formation offsets — baked so no frame allocates.
        /// Every quantity below keeps its own SALT.
        /// </summary>
        private void DeriveSkyLife(int day)
        {
            _skyLifeDay = day;
            // Day × 0x9E3779B1 wraps in unchecked int arithmetic and is then hashed. Neighbouring
            // days land far apart, and negative day indices are valid input.
            var h = HashU(unchecked((uint)(day * unchecked((int)0x9E3779B1))));
            // Each quantity XORs a different salt into h, so the balloon, blimp and bird decisions
            // are uncorrelated within a day.
            _balloonToday = HashU(h ^ 0xB1) % 4 == 0; // ~1 day in 4 has a balloon
            _blimpToday = HashU(h ^ 0xD1) % 8 == 0;   // ~1 day in 8
            // Birds appear on about 1 day in 6. The count is 3 + (0..2), so 3..5, which never
            // exceeds BirdMax.
            _birdCount = HashU(h ^ 0xF1) % 6 == 0 ? 3 + (int)(HashU(h ^ 0xF2) % 3) : 0; // 3-5, rare
            // Height bands: balloon 14..52, blimp 40..56, birds StarFloor..34 (10..34).
            _balloonY = Mathf.Lerp(14f, 52f, Hash01U(h ^ 0xA1));
            _balloonSpeed = 0.22f + 0.22f * Hash01U(h ^ 0xA2);
            _balloonPhase = Hash01U(h ^ 0xA3) * 1000f;
            _blimpY = Mathf.Lerp(40f, 56f, Hash01U(h ^ 0xB2));
            _blimpSpeed = 0.06f + 0.05f * Hash01U(h ^ 0xB3);
            _blimpPhase = Hash01U(h ^ 0xB4) * 1000f;
            _birdY = Mathf.Lerp(StarFloor, 34f, Hash01U(h ^ 0xC1));
            _birdSpeed = 1.1f + 0.8f * Hash01U(h ^ 0xC2);
            _birdPhase = Hash01U(h ^ 0xC3) * 1000f;
            // All BirdMax offsets are baked even when fewer birds fly, so a later day with more
            // birds needs no work.
            for (var i = 0; i < BirdMax; i++)
            {
                // The X offset grows with the index (0.7..1.1 units per step), so bird 0 leads and
                // the rest trail behind it in a line.
                _birdDx[i] = i * (0.7f + 0.4f * Hash01U(h ^ unchecked((uint)(0xD10 + i))));
                // The vertical jitter is ±0.7 units around _birdY.
                _birdDy[i] = (Hash01U(h ^ unchecked((uint)(0xE10 + i))) - 0.5f) * 1.4f;
            }
        }

        /// <summary>Balloon / blimp / bird drift bands — drawn over the sky in daylight only (in front of clouds, behind the tower), hidden under rain.</summary>
        private void UpdateSkyLife(Vector3 center, float span, float camTop, float camBot, bool day, bool raining)
        {
            var snap = _host != null ? _host.Snapshot : null;
            // Re-derivation runs only when DayIndex changes, so per-frame cost is just
            // comparisons.
            if (snap != null && snap.Time.DayIndex != _skyLifeDay) { DeriveSkyLife(snap.Time.DayIndex); }
            // Sky life is hidden at night, in rain, while the view is underground, and without a
            // snapshot.
            var show = snap != null && day && !raining && camTop > 0f;
            if (_balloon != null)
            {
                // Off-view objects don't advance their phase, so they resume where they were.
                var inView = show && _balloonToday && _balloonY < camTop + 3f && _balloonY > camBot - 3f;
                _balloon.enabled = inView;
                if (inView)
                {
                    _balloonPhase += _balloonSpeed * Time.unscaledDeltaTime;
                    _balloon.transform.position = new Vector3(center.x - span / 2f + Mathf.Repeat(_balloonPhase, span), _balloonY, 0f);
                }
            }

            if (_blimp != null)
            {
                // The blimp's upper margin is 4 units against 3 for the others.
                var inView = show && _blimpToday && _blimpY < camTop + 4f && _blimpY > camBot - 3f;
                _blimp.enabled = inView;
                if (inView)
                {
                    _blimpPhase += _blimpSpeed * Time.unscaledDeltaTime;
                    _blimp.transform.position = new Vector3(center.x - span / 2f + Mathf.Repeat(_blimpPhase, span), _blimpY, 0f);
                }
            }

            if (_birds != null)
            {
                var inView = show && _birdCount > 0 && _birdY < camTop + 3f && _birdY > camBot - 3f;
                // One phase moves the whole flock; the offsets keep the formation fixed.
                if (inView) { _birdPhase += _birdSpeed * Time.unscaledDeltaTime; }
                // 6 Hz flap. Adding i makes neighbouring birds alternate frames.
                var flap = (int)(Time.unscaledTime * 6f);
                for (var i = 0; i < BirdMax; i++)
                {
                    var bird = _birds[i];
                    var v = inView && i < _birdCount;
                    bird.enabled = v;
                    if (v)
                    {
                        bird.sprite = ((flap + i) & 1) == 0 ? _bird0 : _bird1;
                        bird.transform.position = new Vector3(center.x - span / 2f + Mathf.Repeat(_birdPhase + _birdDx[i], span), _birdY + _birdDy[i], 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Sparse shooting star at night, in the upper part of the visible sky. Each 150-tick slice of
        /// the day is chance-tested ONCE per key; a hit starts a streak from a fixed origin that then
        /// runs in wall time until it has faded out (about one second). A new streak never interrupts
        /// one in flight.
        /// </summary>
        private void UpdateShootingStar(Vector3 center, float camTop, bool day, bool raining)
        {
            if (_star == null) { return; }
            var snap = _host != null ? _host.Snapshot : null;
            if (snap != null && !day && !raining && camTop > 0f)
            {
                // 16 slices per day. Keys stay distinct across days only while TickOfDay / 150 is
                // below 16.
                var key = snap.Time.DayIndex * 16 + snap.Time.TickOfDay / 150;
                if (key != _starKey)
                {
                    // The key is consumed even when the star is busy or the hash misses, so each
                    // slice gets one try.
                    _starKey = key;
                    var h = HashU(unchecked((uint)(key * unchecked((int)0x9E3779B1) ^ 0x57A2))); // own salt
                    // A hit needs an even hash and an idle star. A hit while a streak is flying is
                    // dropped, not queued.
                    if (h % 2 == 0 && _starT >= 1f) // ~1/2 per evaluated key; only when idle (never interrupts a streak)
                    {
                        _starT = 0f;
                        // The origin X is within ±15 units of the camera centre at the moment of
                        // the hit.
                        var ox = center.x + (Hash01U(h ^ 0x01) - 0.5f) * 30f;
                        // The start height is at least 16 units and otherwise in the upper 45% of
                        // the view. The upper bound is kept at least 2 above the lower so Lerp has
                        // a range.
                        var lo = Mathf.Max(16f, camTop * 0.55f);
                        _starFrom = new Vector2(ox, Mathf.Lerp(lo, Mathf.Max(lo + 2f, camTop - 2f), Hash01U(h ^ 0x02)));
                        // Speed is 10..16 units/s. Bit 2 of h picks the direction, and the streak
                        // always falls at half the horizontal speed.
                        var speed = 10f + 6f * Hash01U(h ^ 0x03);
                        _starVel = new Vector2((h & 4) != 0 ? speed : -speed, -speed * 0.5f); // travels in world space
                    }
                }
            }

            var flying = _starT < 1f;
            _star.enabled = flying;
            if (!flying) { return; }
            // _starT counts wall seconds, so alpha = 1 − t fades the streak out over about one
            // second.
            _starT += Time.unscaledDeltaTime;
            _star.color = new Color(1f, 1f, 0.94f, Mathf.Clamp01(1f - _starT));
            var p = _starFrom + _starVel * _starT;
            _star.transform.position = new Vector3(p.x, p.y, 0f);
        }

        /// <summary>
        /// Per-floor ladders + antenna/HVAC/water-tank props sized from the top floor's slab extents
        /// (antenna from 4 cells wide, HVAC and water tank from 12), rebuilt on each gridVersion change
        /// and re-tinted when the day flips. Hidden when there is no snapshot.
        /// </summary>
        private void UpdateRoofDress(bool day)
        {
            var snap = _host != null ? _host.Snapshot : null;
            if (snap == null)
            {
                // Resetting the version makes the next snapshot rebuild even if its GridVersion
                // matches the old one.
                if (_dressVersion != int.MinValue)
                {
                    _dressVersion = int.MinValue;
                    HideDress();
                }
                return;
            }
            if (snap.GridVersion != _dressVersion)
            {
                _dressVersion = snap.GridVersion;
                RebuildDress(snap);
                // The tint runs after the rebuild so newly pooled ladders pick up the current
                // tone.
                _dressDay = day;
                TintDress(day);
            }
            else if (day != _dressDay)
            {
                _dressDay = day;
                TintDress(day);
            }
        }

        /// <summary>Places/sizes the dress + ladders from the snapshot's floors. Only runs on a gridVersion change; ladder renderers are pooled and the surplus is hidden.</summary>
        private void RebuildDress(RenderSnapshot snap)
        {
            var topFloor = int.MinValue;
            var ladderMinX = int.MaxValue;
            var ladderMaxX = int.MinValue;
            var roofX0 = 0;
            var roofX1 = 0;
            for (var i = 0; i < snap.Floors.Count; i++)
            {
                var f = snap.Floors[i];
                // Floors below 0 and floors with empty slabs are ignored, both for ladders and for
                // choosing the roof.
                if (f.Floor < 0 || f.SlabEndEx <= f.SlabStart) { continue; }
                if (f.SlabStart < ladderMinX) { ladderMinX = f.SlabStart; }
                if (f.SlabEndEx > ladderMaxX) { ladderMaxX = f.SlabEndEx; }
                // Several entries can share the top floor index; their slabs are merged into one
                // roof extent.
                if (f.Floor > topFloor)
                {
                    topFloor = f.Floor;
                    roofX0 = f.SlabStart;
                    roofX1 = f.SlabEndEx;
                }
                else if (f.Floor == topFloor)
                {
                    if (f.SlabStart < roofX0) { roofX0 = f.SlabStart; }
                    if (f.SlabEndEx > roofX1) { roofX1 = f.SlabEndEx; }
                }
            }

            if (topFloor == int.MinValue)
            {
                HideDress(); // no tower at all → no dress
                return;
            }

            // Floors are 3 units tall, so the roof sits at the top edge of the top floor. Example:
            // top floor 9 gives roofY 30.
            var roofY = (topFloor + 1) * SnapshotRenderer.FloorHeight;
            var width = roofX1 - roofX0;
            // The antenna needs a roof at least 4 cells wide and sits in the middle. HVAC and tank
            // need 12 cells and sit at the quarter and three-quarter points.
            PlaceRoofProp(_antenna, width >= 4, roofX0 + width * 0.5f, roofY);
            PlaceRoofProp(_hvac, width >= 12, roofX0 + width * 0.25f, roofY);
            PlaceRoofProp(_tank, width >= 12, roofX0 + width * 0.75f, roofY);

            // Ladders: one tile per floor on each side of the union of all visible slabs.
            _laddersUsed = 0;
            var ladderSprite = _db != null ? _db.Get("fx.ladder") : null;
            if (ladderSprite != null && ladderMaxX > ladderMinX)
            {
                // Scales each tile to exactly 3 units tall. The 0.001 floor prevents division by
                // zero on a degenerate sprite.
                var ladderScaleY = SnapshotRenderer.FloorHeight / Mathf.Max(0.001f, ladderSprite.bounds.size.y); // each tile spans one 3 u floor
                // The left ladder is shifted out by one sprite width so it stands outside the
                // slab. The right one starts at the exclusive slab end.
                var ladderLeftX = ladderMinX - ladderSprite.bounds.size.x;
                var ladderRightX = (float)ladderMaxX;
                // The cap bounds the pool at 201 tiles per side (402 renderers) however tall the
                // tower grows.
                var cappedTopFloor = Mathf.Min(topFloor, 200);
                var steps = cappedTopFloor + 1; // floors 0..top inclusive
                for (var f = 0; f < steps; f++)
                {
                    var floorY = f * SnapshotRenderer.FloorHeight;
                    PlaceLadderTile(ladderSprite, ladderScaleY, ladderLeftX, floorY);
                    PlaceLadderTile(ladderSprite, ladderScaleY, ladderRightX, floorY);
                }
            }

            // The pool never shrinks; unused renderers stay allocated but disabled.
            for (var i = _laddersUsed; i < _ladders.Count; i++) { _ladders[i].enabled = false; } // park the surplus
        }

        private static void PlaceRoofProp(SpriteRenderer? sr, bool on, float centerCellX, float roofY)
        {
            if (sr == null) { return; }
            sr.enabled = on;
            if (!on) { return; }
            // Centres the prop on centerCellX by shifting left half its sprite width. The roof
            // prop's sprite must be set, because it is read here.
            sr.transform.position = new Vector3(centerCellX - sr.sprite.bounds.size.x * 0.5f, roofY, 0f);
        }

        private void PlaceLadderTile(Sprite ladder, float scaleY, float x, float y)
        {
            SpriteRenderer sr;
            if (_laddersUsed < _ladders.Count)
            {
                sr = _ladders[_laddersUsed];
            }
            else
            {
                // The pool grows only here, one renderer at a time; later rebuilds reuse these.
                sr = MakeHidden("Ladder" + _ladders.Count, OrderRoof, ladder);
                _ladders.Add(sr);
            }

            _laddersUsed++;
            sr.sprite = ladder;
            sr.enabled = true;
            sr.transform.position = new Vector3(x, y, 0f);
            sr.transform.localScale = new Vector3(1f, scaleY, 1f);
        }

        private void HideDress()
        {
            if (_hvac != null) { _hvac.enabled = false; }
            if (_antenna != null) { _antenna.enabled = false; }
            if (_tank != null) { _tank.enabled = false; }
            for (var i = 0; i < _ladders.Count; i++) { _ladders[i].enabled = false; }
            // Resetting the count keeps RebuildDress and the pool in step after a hide.
            _laddersUsed = 0;
        }

        /// <summary>Night only dims the roof dress — held colors, nothing allocates.</summary>
        private void TintDress(bool day)
        {
            var tone = day ? Color.white : new Color(0.6f, 0.62f, 0.75f, 1f);
            if (_hvac != null) { _hvac.color = tone; }
            if (_antenna != null) { _antenna.color = tone; }
            if (_tank != null) { _tank.color = tone; }
            for (var i = 0; i < _ladders.Count; i++) { _ladders[i].color = tone; }
        }

        /// <summary>Wet-street sheen: a vertically-peaked white band with per-column variation, baked once (no per-frame fill).</summary>
        private static Sprite MakeSheen()
        {
            var tex = new Texture2D(64, 8, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var rng = 0xC0FFEEu;
            // Xorshift32 with a fixed nonzero seed, so the texture is identical every run. A zero
            // state would stay zero.
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
            for (var x = 0; x < 64; x++)
            {
                var bright = 0.55f + 0.45f * ((Next() & 0xFF) / 255f); // per-column streak variation, baked once
                for (var y = 0; y < 8; y++)
                {
                    // Alpha peaks at the middle rows and falls to near zero at the top and bottom.
                    // Squaring sharpens the peak.
                    var ramp = 1f - Mathf.Abs((y + 0.5f) / 8f * 2f - 1f); // peaked vertically
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, ramp * ramp * bright));
                }
            }

            tex.Apply();
            // 64×8 px at 16 px/unit makes the sheen 4×0.5 units before scaling.
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 8f), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>
        /// One 64×64 tile of short diagonal white streaks, baked once and tiled across the rain panel,
        /// which scrolls to animate the fall.
        /// </summary>
        private static Sprite MakeRain()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            // Every pixel is cleared first, because a new texture's contents are not relied on.
            for (var i = 0; i < 64 * 64; i++) { tex.SetPixel(i % 64, i / 64, Color.clear); }

            uint rng = 0x1234ABCD;
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
            var tint = new Color(1f, 1f, 1f, 0.9f); // white streaks; the panel color tints them per day/night
            for (var s = 0; s < 24; s++)
            {
                var x = (int)(Next() % 64);
                var y = (int)(Next() % 64);
                // Streaks are 5..9 px long.
                var len = 5 + (int)(Next() % 5);
                for (var k = 0; k < len; k++)
                {
                    // Moves one pixel left for every two up. The +64 keeps the modulo non-negative
                    // when x − k/2 goes below zero, so streaks wrap across the tile edge.
                    var px = ((x - (k / 2)) % 64 + 64) % 64;
                    var py = (y + k) % 64;
                    tex.SetPixel(px, py, tint);
                }
            }

            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>
        /// Repeating skyline (256 px wide, `h` px tall): flat-topped white building blocks with
        /// scattered warm windows, baked once and tinted per layer at draw time.
        /// </summary>
        private static Sprite MakeSkyline(uint seed, int h)
        {
            var tex = new Texture2D(256, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            for (var i = 0; i < 256 * h; i++) { tex.SetPixel(i % 256, i / 256, Color.clear); }

            var building = new Color(1f, 1f, 1f, 1f);
            var window = new Color(1f, 0.86f, 0.5f, 0.9f);
            // Buildings span x 6..250, leaving gaps at both ends so adjacent tiles don't fuse into
            // one block.
            var x = 6;
            uint rng = seed;
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
            while (x < 246)
            {
                var w = 10 + (int)(Next() % 18);
                // Requires h > 30. Heights are 22..h−9: for h = 64 that is 22..55, for h = 104 it
                // is 22..95.
                var ht = 22 + (int)(Next() % (h - 30));
                // Clamps the last building to x 250. A slice under 4 px ends the row.
                if (x + w > 250) { w = 250 - x; }
                if (w < 4) { break; }
                for (var row = 0; row < ht; row++)
                {
                    for (var col = 0; col < w; col++) { tex.SetPixel(x + col, row, building); }
                }

                // Window rows every 5 px and columns every 4 px, inset from the edges. Each slot
                // is lit with 1 chance in 3.
                for (var row = 4; row < ht - 3; row += 5)
                {
                    for (var col = 2; col < w - 2; col += 4)
                    {
                        if (Next() % 3 == 0) { tex.SetPixel(x + col, row, window); }
                    }
                }

                // Gaps between buildings are 2..5 px.
                x += w + 2 + (int)(Next() % 4);
            }

            tex.Apply();
            // The pivot is bottom-centre, so a panel placed at y = 0 stands on the ground line.
            return Sprite.Create(tex, new Rect(0f, 0f, 256f, h), new Vector2(0.5f, 0f), 8f);
        }

        /// <summary>
        /// 256×256 night starfield of sparse pinpoints. The two phases share the SAME pixel positions
        /// (same seed) with alternating brightness, so the 1.6 Hz flip never moves the stars
        /// and costs nothing per frame.
        /// </summary>
        private static Sprite MakeStars(int phase)
        {
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            for (var i = 0; i < 256 * 256; i++) { tex.SetPixel(i % 256, i / 256, Color.clear); }

            uint rng = 0x57A125ED;
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
            for (var s = 0; s < 120; s++)
            {
                var x = (int)(Next() % 256);
                var y = (int)(Next() % 256);
                var kind = (int)(Next() % 6);
                // Even-indexed stars are bright in phase 0 and odd-indexed ones in phase 1. Both
                // phases draw the same RNG sequence, so the positions match.
                var onThis = (s & 1) == phase;
                var brightness = kind >= 4 ? (onThis ? 1f : 0.4f) : (onThis ? 0.65f : 0.28f); // bigger kinds twinkle harder
                tex.SetPixel(x, y, new Color(1f, 1f, kind == 5 ? 0.92f : 1f, brightness));
                // Only kind 5 gets a plus-shaped halo, and only in its bright phase. Coordinates
                // wrap so halos cross the tile seam.
                if (kind == 5 && onThis)
                {
                    var halo = new Color(1f, 1f, 0.95f, 0.45f);
                    tex.SetPixel((x + 1) % 256, y, halo);
                    tex.SetPixel((x + 256 - 1) % 256, y, halo);
                    tex.SetPixel(x, (y + 1) % 256, halo);
                    tex.SetPixel(x, (y + 256 - 1) % 256, halo);
                }
            }

            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0f), 8f);
        }

        private static SpriteRenderer MakeRenderer(string name, int order, Sprite sprite)
        {
            var go = new GameObject(name);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = order;
            return sr;
        }

        private static Sprite MakeVGradient(Color bottom, Color top, Vector2 pivot)
        {
            var tex = new Texture2D(1, GradH, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (var y = 0; y < GradH; y++)
            {
                // t runs 0..1 from the bottom row to the top row, so the gradient ends exactly on
                // the two given colours.
                var t = y / (float)(GradH - 1);
                tex.SetPixel(0, y, Color.Lerp(bottom, top, t));
            }

            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 1f, GradH), pivot, 1f);
        }

        private static Sprite MakeCumulus(int w, int h, int lobes, uint seed)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            var rng = seed;
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
            float Rand01() => (Next() & 0xFFFFu) / 65535f;
            var cx = new float[lobes];
            var cy = new float[lobes];
            var cr = new float[lobes];
            // Lobe centres are spread evenly between 13% pads on each side, then jittered by ±3%
            // of the width.
            var pad = w * 0.13f;
            for (var i = 0; i < lobes; i++)
            {
                var t = lobes == 1 ? 0.5f : i / (float)(lobes - 1);
                cx[i] = pad + t * (w - 2f * pad) + (Rand01() - 0.5f) * w * 0.06f;
                // Middle lobes come out larger (scale up to 1.0) than end lobes (0.65), which
                // gives the domed outline.
                var scale = 0.65f + 0.35f * Mathf.Sin(t * Mathf.PI);
                cr[i] = (h - 3 - 1) * (0.42f + 0.16f * Rand01()) * scale;
                cy[i] = 1f + cr[i] * (0.15f + 0.25f * Rand01());
                // Shrinks a lobe whose top would reach the last two rows, keeping the top edge
                // clear.
                if (cy[i] + cr[i] > h - 2) { cr[i] = h - 2 - cy[i]; }
            }

            bool Filled(int px, int py)
            {
                if (py < 1) { return false; } // bottom row always empty
                var inLobe = false;
                for (var i = 0; i < lobes; i++)
                {
                    var dx = px - cx[i];
                    var dy = py - cy[i];
                    if (dx * dx + dy * dy <= cr[i] * cr[i]) { inLobe = true; break; }
                }

                // Beyond the lobes, a flat base bar about 12% of the height fills between the end
                // lobes.
                return inLobe || (py <= 1f + h * 0.12f && px >= cx[0] - cr[0] * 0.8f && px <= cx[lobes - 1] + cr[lobes - 1] * 0.8f);
            }

            var top = new Color(1f, 1f, 1f, 1f);
            var shade = new Color(0.72f, 0.78f, 0.9f, 1f);
            for (var px = 0; px < w; px++)
            {
                var topExposed = -1; // highest Filled cell in the column, then shade a dithered band under it
                for (var py = h - 1; py >= 0; py--)
                {
                    if (Filled(px, py)) { topExposed = py; break; }
                }

                // The lower part of each column, up to 26..40% of its top height and at least 2
                // rows, takes the shade colour. A 2-row checker blends the transition.
                var cut = 1f + Mathf.Max(2f, (topExposed - 1) * (0.26f + 0.14f * (px / (float)w))); // shade height per column
                for (var py = 0; py < h; py++)
                {
                    if (!Filled(px, py)) { tex.SetPixel(px, py, Color.clear); continue; }
                    bool shaded;
                    if (py < cut - 1f) { shaded = true; }
                    else if (py < cut + 1f) { shaded = (((px >> 1) + (py >> 1)) & 1) == 0; }
                    else { shaded = false; }
                    tex.SetPixel(px, py, shaded ? shade : top);
                }
            }

            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>
        /// 128×512 px dirt tile hanging below the surface (pivot at the top): four colour bands by
        /// depth with a checkered seam at each band edge, pebble flecks and a few lighter horizontal
        /// streaks, baked once.
        /// </summary>
        private static Sprite MakeEarth()
        {
            const int W = 128;
            const int H = 512;
            int Boundary(int yy)
            {
                // Each boundary claims 4 rows, from 2 above to 1 below the band edge, for the
                // checkered seam.
                if (yy >= 26 - 2 && yy <= 26 + 1) { return 26; }
                if (yy >= 120 - 2 && yy <= 120 + 1) { return 120; }
                if (yy >= 288 - 2 && yy <= 288 + 1) { return 288; }
                return -1;
            }

            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            uint rng = 0xE0A57A1D;
            uint Next() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }

            // Bands and pebble layers are assigned by depth below the surface.
            var line = new Color(0.2f, 0.26f, 0.13f);                                   // surface line
            var topsoil = new Color(0.33f, 0.24f, 0.15f);                               // 2-26 below surface
            var band2 = new Color(0.27f, 0.2f, 0.13f);                                  // 26-120
            var band3 = new Color(0.22f, 0.16f, 0.1f);                                  // 120-288
            var band4 = new Color(0.17f, 0.12f, 0.08f);                                 // 288+
            Color BandAt(int d) => d < 2 ? line : d < 26 ? topsoil : d < 120 ? band2 : d < 288 ? band3 : band4;

            // Band edges get a 2 px checker of the two neighbouring tones instead of a hard line.
            for (var yy = 0; yy < H; yy++)
            {
                // d is depth below the surface. Row 0 is the texture bottom and the pivot is at
                // the top, so yy = H−1 is the surface.
                var d = (H - 1 - yy);
                var b = Boundary(d);
                var band = BandAt(d);
                if (b < 0)
                {
                    for (var x = 0; x < W; x++) { tex.SetPixel(x, yy, band); }
                    continue;
                }

                // Samples 4 px either side of the edge to get the two neighbouring band colours.
                var low = BandAt(b - 4);
                var high = BandAt(b + 4);
                for (var x = 0; x < W; x++) { tex.SetPixel(x, yy, (((x >> 1) + (yy >> 1)) & 1) == 0 ? low : high); }
            }

            // Pebbles: 1–2 px, a lighter or darker shade of their local band, never in the top 4 px.
            var flecks = (W * H) / 48;
            for (var g = 0; g < flecks; g++)
            {
                var x = (int)(Next() % W);
                var yy = (int)(Next() % H);
                var d = H - 1 - yy;
                if (d < 4) { continue; } // keeps the surface line clean
                var dirt = BandAt(d);
                // A pebble is brightened ×1.35 or darkened ×0.72 from its band colour. One in four
                // is widened to 2 px.
                var bump = (Next() & 1) == 0 ? 1.35f : 0.72f;
                var pebble = new Color(dirt.r * bump, dirt.g * bump, dirt.b * bump);
                tex.SetPixel(x, yy, pebble);
                if ((Next() & 3) == 0) { tex.SetPixel((x + 1) % W, yy, pebble); }
            }

            // Lighter horizontal streaks, kept at least 30 px below the surface.
            for (var stroke = 0; stroke < (H * W) / 4608; stroke++)
            {
                var yy = (int)(Next() % H);
                var d = H - 1 - yy;
                if (d < 30) { continue; }
                var x0 = (int)(Next() % W);
                var len = 40 + (int)(Next() % 80);
                var crust = BandAt(d);
                var glint = new Color(crust.r * 1.18f, crust.g * 1.18f, crust.b * 1.14f);
                for (var k = 0; k < len; k++) { tex.SetPixel((x0 + k) % W, yy, glint); }
            }

            tex.Apply();
            // The pivot is top-centre, so the panel hangs down from y = 0, 64 units at 8 px/unit.
            return Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(0.5f, 1f), 8f);
        }

        private static float Hash01(int n)
        {
            // Integer products wrap under default unchecked arithmetic. Masking with int.MaxValue
            // keeps the result non-negative before scaling it to [0, 1].
            n = (n << 13) ^ n;
            return ((n * ((n * n * 15731) + 789221) + 1376312589) & int.MaxValue) / 2147483647f;
        }

        /// <summary>
        /// These arrays are indexed in step with _clouds and are sized to CloudCount, the number of
        /// clouds Init creates.
        /// </summary>
        private readonly List<SpriteRenderer> _clouds = new();
        private readonly float[] _cloudY = new float[CloudCount];
        private readonly float[] _cloudSpeed = new float[CloudCount];
        private readonly float[] _cloudPhase = new float[CloudCount];
        private readonly float[] _cloudScale = new float[CloudCount];
    }
}
