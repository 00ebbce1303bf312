/*
 * Two protocols: XMPP is 0 and OSCAR is 1 by default numbering.
 */
namespace DORDETEC.Main
{
    public enum Protocols
    {
        XMPP,
        OSCAR
    }
}
