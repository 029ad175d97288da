/*
 * Byte-backed person class, also passed to FindNearestOpen: tenant, staff or security.
 */
namespace TowerTime.SimCore.Core
{
    public enum PersonClass : byte
    {
        Tenant = 0,
        Staff = 1,
        Security = 2
    }
}
