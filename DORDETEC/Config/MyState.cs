/*
 * Five presence states, numbered 0 to 4 in declared order by default.
 */
namespace DORDETEC.Config
{
    public enum MyState
    {
        S_OFFLINE, S_ONLINE, S_AWAY, S_NA, S_DND
    }
}
