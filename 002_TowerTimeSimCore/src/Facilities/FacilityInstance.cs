/*
 * Describes each placed facility as a mutable record of its footprint, status flags and daily
 * counters, and saves and restores that record under short string keys. Cat turns a category
 * bitmask into a dense index from 0 to 9. ReadSave rebuilds an instance from a SaveReader: it
 * resolves the definition through the catalog and derives the category index from that definition,
 * so neither is stored. Fields that start at -1 also load as -1 when their key is absent.
 */
using System;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Facilities
{
    internal static class Cat
    {
        public const int Lobby = 0, Office = 1, Food = 2, Shop = 3, Hotel = 4,
            Residential = 5, Entertainment = 6, Infrastructure = 7, TransitPiece = 8, Worship = 9;
        public const int Count = 10;

        /// <summary>
        /// Returns the position of the lowest set bit among the first ten bits. For example, a mask
        /// of 12 (bits 2 and 3) gives 2 (Food). A mask of 0, or one with only higher bits set,
        /// falls back to Infrastructure (7).
        /// </summary>
        public static int IndexOf(FacilityCategoryMask mask)
        {
            int m = (int)mask;
            for (int i = 0; i < Count; i++) if ((m & (1 << i)) != 0) return i;
            return Infrastructure;
        }
    }

    internal sealed class FacilityInstance
    {
        public int Id;
        public FacilityKindId Kind;
        public FacilityDef Def;
        /// <summary>
        /// Not written by WriteSave; ReadSave recomputes it from Def.Category.
        /// </summary>
        public int CatIndex;
        public int Floor;
        public int Cell;
        public int Width;
        public int Height;
        public FacilityViewFlags Flags;
        public Rating Rating;
        public RentTier RentTier = RentTier.Average;
        public long CondoPrice;
        public bool Leased;
        public int WorkersHired;
        public int HiredToday;
        public int GuestsBooked;
        public int RoomNightsPending;
        public int VisitEndsWhileOccupied;
        public int OccupantsNow;
        public int CustomersToday;
        public int YesterdayCustomers;
        public int VisitorsSpawnedToday;
        public int DirtyQueueIndex;
        /// <summary>
        /// The -1 initial values here and below match the defaults ReadSave passes, so a save
        /// missing these keys restores the same starting value.
        /// </summary>
        public int DirtySinceTick = -1;
        public int CRatingStreak;
        public int ReletAtDay = -1;
        public int ReletDay = -1;
        public int ProgramTier;
        public int FilmIndex = -1;
        public int FilmLicensedDay = -1;
        public bool CleanerEnRoute;
        public int ServiceInside;
        public int PartiesToday;
        public int PartiesYesterday;
        public int LastEvalAvg = -1;
        public int LastEvalDay = -1;
        public int Appeal = -1;
        public int BuiltTick;
        public int ConstructionDoneTick;
        public byte VariantIndex;

        /// <summary>
        /// CellEndEx is exclusive and TopFloor is inclusive: Cell 10 with Width 4 covers cells
        /// 10–13 and gives 14, while Floor 5 with Height 2 gives 6.
        /// </summary>
        public int CellEndEx { get => Cell + Width; }
        public int TopFloor { get => Floor + Height - 1; }
        public bool IsOpen { get => (Flags & FacilityViewFlags.Open) != 0; }
        public bool IsDirty { get => (Flags & FacilityViewFlags.Dirty) != 0; }
        public bool IsInfested { get => (Flags & FacilityViewFlags.Infested) != 0; }
        public bool IsOccupied { get => (Flags & FacilityViewFlags.Occupied) != 0; }
        public bool IsUnderConstruction { get => (Flags & FacilityViewFlags.UnderConstruction) != 0; }
        public bool IsDamaged { get => (Flags & FacilityViewFlags.Damaged) != 0; }

        public void SetFlag(FacilityViewFlags f, bool on)
        {
            // Sets or clears only the given bits and leaves the other flags as they were.
            if (on) Flags |= f; else Flags &= ~f;
        }

        /// <summary>Weighted floor-and-cell distance from a position to the footprint.</summary>
        public int DistanceTo(int floor, int cell)
        {
            // A position inside the footprint's floor range adds no floor distance; otherwise the
            // gap is measured to the nearer edge, Floor or TopFloor.
            int df = floor < Floor ? Floor - floor : floor > TopFloor ? floor - TopFloor : 0;
            // The right edge is CellEndEx - 1 because CellEndEx lies one past the last covered
            // cell.
            int dc = cell < Cell ? Cell - cell : cell >= CellEndEx ? cell - (CellEndEx - 1) : 0;
            // A floor step weighs eight times a cell step. For floors 5–6 and cells 10–13, the
            // position (8, 16) gives df = 2 and dc = 3, so 2*8+3 = 19.
            return df * 8 + dc;
        }

        public void WriteSave(SaveWriter w)
        {
            // Each key here must match a key in ReadSave. Kind is stored by its Index only,
            // because ReadSave rebuilds Def from the catalog.
            w.Int("id", Id); w.Int("kind", Kind.Index); w.Int("floor", Floor); w.Int("cell", Cell);
            w.Int("w", Width); w.Int("h", Height); w.Int("flags", (int)Flags);
            w.Int("rating", (int)Rating); w.Int("tier", (int)RentTier);
            w.Long("condoPrice", CondoPrice); w.Bool("leased", Leased);
            w.Int("workers", WorkersHired); w.Int("hiredToday", HiredToday);
            w.Int("guests", GuestsBooked); w.Int("nights", RoomNightsPending);
            w.Int("ends", VisitEndsWhileOccupied); w.Int("occ", OccupantsNow);
            w.Int("cust", CustomersToday); w.Int("ycust", YesterdayCustomers);
            w.Int("vspawn", VisitorsSpawnedToday);
            w.Int("dirtyTick", DirtySinceTick); w.Int("dirtyIdx", DirtyQueueIndex);
            w.Int("cstreak", CRatingStreak); w.Int("relet", ReletAtDay); w.Int("reletDay", ReletDay);
            w.Int("prog", ProgramTier); w.Int("film", FilmIndex); w.Int("filmDay", FilmLicensedDay);
            w.Bool("enroute", CleanerEnRoute);
            w.Int("svc", ServiceInside); w.Int("pty", PartiesToday); w.Int("pyy", PartiesYesterday);
            w.Int("eavg", LastEvalAvg); w.Int("eday", LastEvalDay);
            // VariantIndex is widened to int here, and ReadSave casts it back to byte.
            w.Int("built", BuiltTick); w.Int("done", ConstructionDoneTick); w.Int("variant", VariantIndex);
        }

        public static FacilityInstance ReadSave(SaveReader r, FacilityCatalog catalog)
        {
            // The kind is read before the initializer because the definition has to be looked up
            // first, and CatIndex is derived from it.
            var kind = new FacilityKindId(r.Int("kind", 0));
            var def = catalog.Get(kind);
            return new FacilityInstance
            {
                Id = r.Int("id", 0), Kind = kind, Def = def, CatIndex = Cat.IndexOf(def.Category),
                Floor = r.Int("floor", 0), Cell = r.Int("cell", 0),
                Width = r.Int("w", 0), Height = r.Int("h", 0), Flags = (FacilityViewFlags)r.Int("flags", 0),
                Rating = (Rating)r.Int("rating", 0), RentTier = (RentTier)r.Int("tier", 0),
                CondoPrice = r.Long("condoPrice", 0), Leased = r.Bool("leased", false),
                WorkersHired = r.Int("workers", 0), HiredToday = r.Int("hiredToday", 0),
                GuestsBooked = r.Int("guests", 0), RoomNightsPending = r.Int("nights", 0),
                VisitEndsWhileOccupied = r.Int("ends", 0), OccupantsNow = r.Int("occ", 0),
                CustomersToday = r.Int("cust", 0), YesterdayCustomers = r.Int("ycust", 0),
                VisitorsSpawnedToday = r.Int("vspawn", 0),
                DirtySinceTick = r.Int("dirtyTick", -1), DirtyQueueIndex = r.Int("dirtyIdx", 0),
                CRatingStreak = r.Int("cstreak", 0), ReletAtDay = r.Int("relet", -1), ReletDay = r.Int("reletDay", -1),
                ProgramTier = r.Int("prog", 0), FilmIndex = r.Int("film", -1), FilmLicensedDay = r.Int("filmDay", -1),
                CleanerEnRoute = r.Bool("enroute", false),
                ServiceInside = r.Int("svc", 0), PartiesToday = r.Int("pty", 0), PartiesYesterday = r.Int("pyy", 0),
                LastEvalAvg = r.Int("eavg", -1), LastEvalDay = r.Int("eday", -1),
                BuiltTick = r.Int("built", 0), ConstructionDoneTick = r.Int("done", 0),
                VariantIndex = (byte)r.Int("variant", 0),
            };
        }
    }
}
