/*
 * Turns the balance file's influence section into immutable lookup tables for the influence and
 * value model. Build picks Parse when the section exists, and otherwise a single-noise-axis set
 * derived from catalog noise fields. Parse reads the axes first and records each id's position in
 * a name-to-index dictionary. Fold, emit and sensitivity entries then resolve their axis and kind
 * names through that dictionary and the catalog, and any unknown name throws FormatException.
 * Per-kind tables are indexed by catalog kind index and hold an empty array rather than null, and
 * the private constructor repairs the view divisor and the appeal bands.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Facilities
{
    /// <summary>One influence axis, definition-time only (never live facilities).</summary>
    internal readonly struct AxisDef
    {
        /// <summary>
        /// Parse maps "relational" and "self"; any other or missing lane string becomes Radial.
        /// </summary>
        public readonly InfluenceLane Lane;
        /// <summary>
        /// Only the authored value "linear" gives Linear; every other value, including none, gives
        /// Step.
        /// </summary>
        public readonly InfluenceFalloff Falloff;
        /// <summary>
        /// None unless the axis names a resolver; HasRelationalAxis matches on this together with a
        /// Relational lane.
        /// </summary>
        public readonly InfluenceResolver Resolver;

        public AxisDef(InfluenceLane lane, InfluenceFalloff falloff, InfluenceResolver resolver)
        {
            Lane = lane;
            Falloff = falloff;
            Resolver = resolver;
        }
    }

    /// <summary>
    /// What a kind contributes to, or reads from, one axis — declared on the kind
    /// (<c>influence.emit</c> / <c>influence.sensitivity</c>).
    /// </summary>
    internal readonly struct EmitSpec
    {
        /// <summary>
        /// Index into InfluenceConfig.Axes, resolved from the axis id at parse time; an unknown id
        /// throws instead of storing a bad index.
        /// </summary>
        public readonly int Axis;
        public readonly int Strength;
        public readonly int Radius;
        /// <summary>
        /// Always when the authored predicate is missing; the blight entry added by Parse uses
        /// Damaged.
        /// </summary>
        public readonly EmitWhen When;

        public EmitSpec(int axis, int strength, int radius, EmitWhen when = EmitWhen.Always)
        {
            Axis = axis;
            Strength = strength;
            Radius = radius;
            When = when;
        }
    }

    /// <summary>
    /// One sensitivity entry for a kind: an axis index with weight W over Den. Parsed entries turn
    /// an authored den of 0 into 1, but a negative den is kept.
    /// </summary>
    internal readonly struct SensSpec
    {
        public readonly int Axis;
        public readonly int W;
        public readonly int Den;

        public SensSpec(int axis, int w, int den)
        {
            Axis = axis;
            W = w;
            Den = den;
        }
    }

    /// <summary>
    /// How one scalar axis folds into appeal, stress and demand. A non-positive appeal
    /// denominator is stored as 1, never a divide-by-zero.
    /// </summary>
    internal readonly struct FoldRow
    {
        public readonly int ToAppealNum;
        public readonly int ToAppealDen;
        public readonly int ToStress;
        public readonly int ToDemandPct;
        /// <summary>
        /// Designer opt-in: when the axis is exactly 0 the whole demand contribution is
        /// forced to 0.
        /// </summary>
        public readonly bool DemandGate;

        public FoldRow(int toAppealNum, int toAppealDen, int toStress, int toDemandPct, bool demandGate = false)
        {
            ToAppealNum = toAppealNum;
            // Only rows built through this constructor are repaired; a default(FoldRow) still has
            // a denominator of 0.
            ToAppealDen = toAppealDen <= 0 ? 1 : toAppealDen;
            ToStress = toStress;
            ToDemandPct = toDemandPct;
            DemandGate = demandGate;
        }
    }

    /// <summary>
    /// The entire influence/value numeric surface, loaded from the balance file's
    /// <c>influence</c> section. Pure data, no behaviour.
    /// </summary>
    internal sealed class InfluenceConfig
    {
        public readonly AxisDef[] Axes;
        public readonly string[] AxisNames;
        public readonly FoldRow[] Fold; // indexed by axis
        /// <summary>
        /// Every row is non-null: kinds without an authored entry get an empty array, and in Parse
        /// each row may end with the added blight entry.
        /// </summary>
        public readonly EmitSpec[][] EmitByKind; // indexed by catalog kind index
        public readonly SensSpec[][] SensByKind;
        /// <summary>
        /// -1 when Parse finds no axis with id noise; the built-in set uses 0.
        /// </summary>
        public readonly int NoiseAxis;
        public readonly int AccessGoodEffort;
        /// <summary>
        /// Parse replaces a non-positive span with 100.
        /// </summary>
        public readonly int AccessSpanTicks;
        public readonly int DemandFloorPct;
        public readonly int AccessBonusPct;
        public readonly int ViewPerFloorNum;
        public readonly int ViewPerFloorDen;
        public readonly int ViewCap;
        public readonly int CondoFloorPct;
        public readonly int CondoLoAppeal;
        public readonly int CondoHiAppeal;
        public readonly int OfficeFloorPct;
        public readonly int OfficeLoAppeal;
        public readonly int OfficeHiAppeal;
        public readonly int HotelNoneBasePct;
        public readonly int HotelNoneAppealPct;
        public readonly int HotelRatedFloorPct;

        /// <summary>
        /// Maps sensitivity keys to categories. A key found here is applied only as a category and
        /// never looked up as a kind id, so a kind whose id equals one of these names cannot get
        /// its own sensitivity row. The key transit maps to Cat.TransitPiece.
        /// </summary>
        private static readonly Dictionary<string, int> CategoryByName = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "lobby", Cat.Lobby },
            { "office", Cat.Office },
            { "food", Cat.Food },
            { "shop", Cat.Shop },
            { "hotel", Cat.Hotel },
            { "residential", Cat.Residential },
            { "entertainment", Cat.Entertainment },
            { "infrastructure", Cat.Infrastructure },
            { "transit", Cat.TransitPiece },
            { "worship", Cat.Worship },
        };

        public int AxisCount => Axes.Length;

        private InfluenceConfig(
            AxisDef[] axes,
            string[] axisNames,
            FoldRow[] fold,
            EmitSpec[][] emit,
            SensSpec[][] sens,
            int noiseAxis,
            int accessGoodEffort,
            int accessSpanTicks,
            int demandFloorPct,
            int accessBonusPct,
            int viewNum,
            int viewDen,
            int viewCap,
            int condoFloorPct,
            int condoLoAppeal,
            int condoHiAppeal,
            int officeFloorPct,
            int officeLoAppeal,
            int officeHiAppeal,
            int hotelNoneBasePct,
            int hotelNoneAppealPct,
            int hotelRatedFloorPct)
        {
            Axes = axes;
            AxisNames = axisNames;
            Fold = fold;
            EmitByKind = emit;
            SensByKind = sens;
            NoiseAxis = noiseAxis;
            AccessGoodEffort = accessGoodEffort;
            AccessSpanTicks = accessSpanTicks;
            DemandFloorPct = demandFloorPct;
            AccessBonusPct = accessBonusPct;
            ViewPerFloorNum = viewNum;
            // A non-positive divisor becomes 1.
            ViewPerFloorDen = viewDen <= 0 ? 1 : viewDen;
            ViewCap = viewCap;
            CondoFloorPct = condoFloorPct;
            CondoLoAppeal = condoLoAppeal;
            // A hi at or below lo is raised to lo + 1 so the band width stays positive; lo 60 with
            // hi 40 becomes the band 60..61.
            CondoHiAppeal = condoHiAppeal <= condoLoAppeal ? condoLoAppeal + 1 : condoHiAppeal;
            OfficeFloorPct = officeFloorPct;
            OfficeLoAppeal = officeLoAppeal;
            OfficeHiAppeal = officeHiAppeal <= officeLoAppeal ? officeLoAppeal + 1 : officeHiAppeal;
            HotelNoneBasePct = hotelNoneBasePct;
            HotelNoneAppealPct = hotelNoneAppealPct;
            HotelRatedFloorPct = hotelRatedFloorPct;
        }

        /// <summary>
        /// The shared appeal factor (<paramref name="floorPct"/>..100, linear in appeal).
        /// Clamps to [<paramref name="floorPct"/>, 100] and collapses a degenerate HI <= LO.
        /// </summary>
        public static int AppealFactor(int appeal, int floorPct, int lo, int hi)
        {
            if (hi <= lo)
            {
                hi = lo + 1;
            }

            // Integer interpolation from floorPct at lo to 100 at hi, then clamped. With floor 50,
            // lo 20, hi 60: appeal 40 gives 50 + 20*50/40 = 75; appeal 10 gives 50 + (-500/40) =
            // 50 - 12 = 38, raised to 50; appeal 100 gives 150, cut to 100.
            int f = floorPct + (appeal - lo) * (100 - floorPct) / (hi - lo);
            if (f < floorPct)
            {
                return floorPct;
            }

            return f > 100 ? 100 : f;
        }

        /// <summary>True iff any axis uses the given relational resolver.</summary>
        public bool HasRelationalAxis(InfluenceResolver r)
        {
            // Self and radial axes are skipped even if a resolver is set on them.
            for (int a = 0; a < Axes.Length; a++)
            {
                if (Axes[a].Lane == InfluenceLane.Relational && Axes[a].Resolver == r)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the influence/value model from the loaded balance file's
        /// <c>influence</c> section. A missing section yields the built-in set baked in code.
        /// </summary>
        public static InfluenceConfig Build(JsonObject? section, FacilityCatalog catalog)
        {
            return section == null ? NoiseOnlyFromCatalog(catalog) : Parse(section, catalog);
        }

        private static InfluenceConfig Parse(JsonObject section, FacilityCatalog catalog)
        {
            // Axes are parsed first because every later block resolves axis ids through the index
            // dictionary built here; an axis's position in this array is its index everywhere
            // else.
            JsonArray axesArr = section.GetArray("axes")
                ?? throw new FormatException("influence: missing 'axes' array");
            var axes = new AxisDef[axesArr.Count];
            var names = new string[axesArr.Count];
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            int noiseAxis = -1;
            for (int a = 0; a < axesArr.Count; a++)
            {
                JsonObject ao = axesArr[a].AsObject();
                string id = ao.GetString("id", "");
                // Because empty ids are rejected, a reference that omits its axis can never match
                // in ResolveAxis.
                if (id.Length == 0)
                {
                    throw new FormatException($"influence: axis {a} missing id");
                }

                if (index.ContainsKey(id))
                {
                    throw new FormatException($"influence: duplicate axis '{id}'");
                }

                index.Add(id, a);
                names[a] = id;
                if (id == "noise")
                {
                    noiseAxis = a;
                }

                InfluenceLane lane = ao.GetString("lane", "radial") switch
                {
                    "relational" => InfluenceLane.Relational,
                    "self" => InfluenceLane.Self,
                    _ => InfluenceLane.Radial,
                };
                InfluenceFalloff falloff = ao.GetString("falloff", "step") == "linear"
                    ? InfluenceFalloff.Linear : InfluenceFalloff.Step;
                // Unlike lane and falloff, an unrecognized resolver is an error rather than a
                // fallback.
                InfluenceResolver resolver = ao.GetString("resolver", "") switch
                {
                    "lobbyTransit" => InfluenceResolver.LobbyTransit,
                    "viewHeight" => InfluenceResolver.ViewHeight,
                    "" => InfluenceResolver.None,
                    var other => throw new FormatException($"influence: unknown resolver '{other}'"),
                };
                axes[a] = new AxisDef(lane, falloff, resolver);
            }

            // Axes the fold section never names keep default(FoldRow), whose denominator is 0
            // because the constructor never ran for them.
            var fold = new FoldRow[axes.Length];
            JsonObject? foldSec = section.GetObject("fold");
            if (foldSec != null)
            {
                foreach (KeyValuePair<string, JsonValue> kv in foldSec.Items)
                {
                    if (!index.TryGetValue(kv.Key, out int ai))
                    {
                        throw new FormatException($"influence: fold references unknown axis '{kv.Key}'");
                    }

                    JsonObject fo = kv.Value.AsObject();
                    int den = fo.GetInt("toAppealDen", 1);
                    fold[ai] = new FoldRow(
                        fo.GetInt("toAppealNum", 0),
                        den,
                        fo.GetInt("toStress", 0),
                        fo.GetInt("toDemandPct", 0),
                        fo.GetBool("demandGate", false));
                }
            }

            // Authored rows always pass through the constructor, so this pass changes only the
            // unnamed axes, giving each an all-zero row.
            for (int a = 0; a < fold.Length; a++)
            {
                if (fold[a].ToAppealDen == 0)
                {
                    // Corrupt/absent den-0 authoring still never divides by zero downstream.
                    fold[a] = new FoldRow(0, 1, 0, 0, false);
                }
            }

            // Every kind starts with an empty array so consumers need no null check; an authored
            // entry replaces that array instead of extending it.
            var emit = new EmitSpec[catalog.Count][];
            for (int k = 0; k < emit.Length; k++)
            {
                emit[k] = Array.Empty<EmitSpec>();
            }

            JsonObject? emitSec = section.GetObject("emit");
            if (emitSec != null)
            {
                foreach (KeyValuePair<string, JsonValue> kv in emitSec.Items)
                {
                    if (!catalog.TryFind(kv.Key, out FacilityKindId kind))
                    {
                        throw new FormatException($"influence: emit references unknown kind '{kv.Key}'");
                    }

                    JsonArray specs = kv.Value.AsArray();
                    var arr = new EmitSpec[specs.Count];
                    for (int j = 0; j < specs.Count; j++)
                    {
                        JsonObject o = specs[j].AsObject();
                        // Any predicate other than empty, infested or damaged throws.
                        EmitWhen when = o.GetString("when", "") switch
                        {
                            "" => EmitWhen.Always,
                            "infested" => EmitWhen.Infested,
                            "damaged" => EmitWhen.Damaged,
                            var other => throw new FormatException($"influence: unknown emit predicate '{other}'"),
                        };
                        arr[j] = new EmitSpec(
                            ResolveAxis(index, o.GetString("axis", "")),
                            o.GetInt("strength", 0),
                            o.GetInt("radius", 0),
                            when);
                    }

                    emit[kind.Index] = arr;
                }
            }

            // When a `blight` axis is declared, every kind additionally emits blight while
            // damaged; a non-positive strength or negative radius disables this.
            if (index.TryGetValue("blight", out int blightAxis))
            {
                // Defaults are strength 8 and radius 4; a radius of 0 still counts as enabled.
                int damagedBlightStrength = section.GetInt("damagedBlightStrength", 8);
                int damagedBlightRadius = section.GetInt("damagedBlightRadius", 4);
                if (damagedBlightStrength > 0 && damagedBlightRadius >= 0)
                {
                    var pin = new EmitSpec(blightAxis,
                        damagedBlightStrength, damagedBlightRadius, EmitWhen.Damaged);
                    // The pin is appended to every kind, including kinds with no authored emit, by
                    // copying each row into a new array one element longer, so the pin is always
                    // the last entry.
                    for (int k = 0; k < emit.Length; k++)
                    {
                        EmitSpec[] row = emit[k];
                        var withPin = new EmitSpec[row.Length + 1];
                        for (int j = 0; j < row.Length; j++)
                        {
                            withPin[j] = row[j];
                        }

                        withPin[row.Length] = pin;
                        emit[k] = withPin;
                    }
                }
            }

            var sens = new SensSpec[catalog.Count][];
            for (int k = 0; k < sens.Length; k++)
            {
                sens[k] = Array.Empty<SensSpec>();
            }

            JsonObject? sensSec = section.GetObject("sensitivity");
            if (sensSec != null)
            {
                // Category rows first, then kind rows override on top.
                foreach (KeyValuePair<string, JsonValue> kv in sensSec.Items)
                {
                    // Kinds are matched on Cat.IndexOf of their definition's category, and every
                    // match shares one parsed array instance.
                    if (CategoryByName.TryGetValue(kv.Key, out int ci))
                    {
                        SensSpec[] s = ParseSens(kv.Value.AsArray(), index);
                        for (int k = 0; k < catalog.Count; k++)
                        {
                            if (Cat.IndexOf(catalog.Defs[k].Category) == ci)
                            {
                                sens[k] = s;
                            }
                        }
                    }
                }

                // A second pass over the same items lets a kind row win over its category row
                // whatever order the keys have; a key that is neither a category nor a catalog
                // kind throws.
                foreach (KeyValuePair<string, JsonValue> kv in sensSec.Items)
                {
                    if (!CategoryByName.ContainsKey(kv.Key))
                    {
                        if (!catalog.TryFind(kv.Key, out FacilityKindId kind))
                        {
                            throw new FormatException($"influence: sensitivity references unknown kind/category '{kv.Key}'");
                        }

                        sens[kind.Index] = ParseSens(kv.Value.AsArray(), index);
                    }
                }
            }

            JsonObject? access = section.GetObject("access");
            int accessEffort = access?.GetInt("goodEffort", 10) ?? 10;
            int span = access?.GetInt("spanTicks", 100) ?? 100;
            // Only span is repaired here; effort, demand and market values pass through as
            // authored, and the constructor then repairs viewDen and the hi/lo bands.
            span = span <= 0 ? 100 : span;
            JsonObject? demand = section.GetObject("demand");
            int demandFloor = demand?.GetInt("floorPct", 35) ?? 35;
            int accessBonus = demand?.GetInt("accessBonusPct", 25) ?? 25;
            JsonObject? view = section.GetObject("view");
            int viewNum = view?.GetInt("perFloorNum", 2) ?? 2;
            int viewDen = view?.GetInt("perFloorDen", 1) ?? 1;
            int viewCap = view?.GetInt("cap", 100) ?? 100;
            JsonObject? market = section.GetObject("market");
            int condoFloor = market?.GetInt("condoFloorPct", 50) ?? 50;
            int condoLo = market?.GetInt("condoLoAppeal", 20) ?? 20;
            int condoHi = market?.GetInt("condoHiAppeal", 60) ?? 60;
            int officeFloor = market?.GetInt("officeFloorPct", 40) ?? 40;
            int officeLo = market?.GetInt("officeLoAppeal", 20) ?? 20;
            int officeHi = market?.GetInt("officeHiAppeal", 70) ?? 70;
            int hotelNoneBase = market?.GetInt("hotelNoneBasePct", 40) ?? 40;
            int hotelNoneAppeal = market?.GetInt("hotelNoneAppealPct", 40) ?? 40;
            int hotelRatedFloor = market?.GetInt("hotelRatedFloorPct", 70) ?? 70;

            return new InfluenceConfig(
                axes, names, fold, emit, sens, noiseAxis,
                accessEffort, span, demandFloor, accessBonus,
                viewNum, viewDen, viewCap,
                condoFloor, condoLo, condoHi,
                officeFloor, officeLo, officeHi,
                hotelNoneBase, hotelNoneAppeal, hotelRatedFloor);
        }

        private static SensSpec[] ParseSens(JsonArray arr, Dictionary<string, int> axisIndex)
        {
            var specs = new SensSpec[arr.Count];
            for (int j = 0; j < arr.Count; j++)
            {
                JsonObject o = arr[j].AsObject();
                // A den of 0 becomes 1; negative values pass through unchanged.
                int den = o.GetInt("den", 1);
                specs[j] = new SensSpec(
                    ResolveAxis(axisIndex, o.GetString("axis", "")),
                    o.GetInt("w", 0),
                    den == 0 ? 1 : den);
            }

            return specs;
        }

        /// <summary>
        /// Used by both emit and sensitivity parsing; a missing axis field reads as an empty id and
        /// always throws here, since Parse rejects empty axis ids.
        /// </summary>
        private static int ResolveAxis(Dictionary<string, int> axisIndex, string id)
        {
            if (!axisIndex.TryGetValue(id, out int a))
            {
                throw new FormatException($"influence: reference to unknown axis '{id}'");
            }

            return a;
        }

        /// <summary>
        /// The <c>influence</c>-section-ABSENT fallback ONLY. This minimal built-in set
        /// (a single <c>noise</c> axis) pins safe constants so callers without the section
        /// still get a normalized, deterministic result.
        /// </summary>
        private static InfluenceConfig NoiseOnlyFromCatalog(FacilityCatalog catalog)
        {
            // Axis 0 is a radial, step-falloff noise axis with no resolver, matching the NoiseAxis
            // of 0 passed below.
            var axes = new AxisDef[]
            {
                new AxisDef(InfluenceLane.Radial, InfluenceFalloff.Step, InfluenceResolver.None),
            };
            var names = new string[] { "noise" };
            // Noise folds into appeal at 5 over 2, into stress at weight 1, and not into demand.
            var fold = new FoldRow[]
            {
                // No `demandGate` here: the built-in fold leaves demand ungated.
                new FoldRow(5, 2, 1, 0),
            };
            var emit = new EmitSpec[catalog.Count][];
            for (int k = 0; k < catalog.Count; k++)
            {
                FacilityDef d = catalog.Defs[k];
                // A kind emits only when both its catalog noise radius and noise stress are
                // positive, using the stress as the emit strength; this set adds no blight entry.
                emit[k] = d.NoiseRadius > 0 && d.NoiseStress > 0
                    ? new EmitSpec[] { new EmitSpec(0, d.NoiseStress, d.NoiseRadius) }
                    : Array.Empty<EmitSpec>();
            }

            var sens = new SensSpec[catalog.Count][];
            // Office, hotel and residential kinds share this one array, weight -1 over 1 on the
            // noise axis; every other category reads nothing.
            var residentialSens = new SensSpec[] { new SensSpec(0, -1, 1) };
            for (int k = 0; k < catalog.Count; k++)
            {
                sens[k] = Cat.IndexOf(catalog.Defs[k].Category) switch
                {
                    Cat.Office or Cat.Hotel or Cat.Residential => residentialSens,
                    _ => Array.Empty<SensSpec>(),
                };
            }

            // The demand floor of 100 and access bonus of 0 differ from Parse's defaults of 35 and
            // 25; the other scalars equal Parse's defaults.
            return new InfluenceConfig(
                axes, names, fold, emit, sens, 0,
                10, 100,      // access: effort cap, span
                100, 0,       // demand: floor, access bonus
                2, 1, 100,    // view: per floor num, per floor den, cap
                50, 20, 60,
                40, 20, 70,
                40, 40, 70);
        }
    }
}
