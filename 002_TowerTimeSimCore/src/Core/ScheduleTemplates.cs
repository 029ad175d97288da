/*
 * Integer template indexes per person type. The numbering differs from Archetype from Housekeeper
 * on (Housekeeper is 5 here and 7 there), so do not cast between the two.
 */
namespace TowerTime.SimCore.Core
{
    public static class ScheduleTemplates
    {
        public const int OfficeWorker = 0;
        public const int HotelGuest = 1;
        public const int Resident = 2;
        public const int Shopper = 3;
        public const int Diner = 4;
        public const int Housekeeper = 5;
        public const int SecurityGuard = 6;
        public const int MedicalStaff = 7;
        public const int Theatergoer = 8;
        public const int PartyGuest = 9;
        public const int Visitor = 10;
    }
}
