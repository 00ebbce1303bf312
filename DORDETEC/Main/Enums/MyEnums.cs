/*
 * Enums for presence kinds, numeric status codes, 32-bit ICQ status values and status icons.
 */
namespace DORDETEC.Main.Enums
{
    public enum StateTypes
    {
        /// <summary>
        /// NONE is -1, so it falls outside the 0 to 4 range of the real states.
        /// </summary>
        NONE = -1,
        away = 0,
        chat = 1,
        dnd = 2,
        xa = 3,
        unavailable = 4
    }

    public enum StatusCodes
    {
        /// <summary>
        /// Values are explicit and not in declared order; Offline is 10.
        /// </summary>
        Online = 0, Offline = 10, Phantom = 4, Invisible = 1, SeemsAway = 2, NotAvailable = 3
    }

    public enum IcqStatuses : uint
    {
        ONLINE = 0x10020000,
        AWAY = 0x10020001,
        DND = 0x10020011,
        INVISIBLE = 0x10020100,
        OFFLINE = 0x0000000
    }

    public enum StatusIcon
    {
        I_OFFLINE, I_ONLINE, I_AWAY, I_NA, I_DND
    }

}
