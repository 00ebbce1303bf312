/*
 * A contact as add-ons see it.
 */
namespace BRAVOVEL.Base
{
    public interface ISJContact
    {
        string FullJID { get; }

        bool PGPKeyAssigned { get; }

        string PGPPublicKey { get; }
    }
}
