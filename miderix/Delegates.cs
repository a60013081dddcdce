/*
 * Delegate signatures for callbacks that update collection counters, unblock the interface after
 * database work, and refresh a character's pages.
 */
using TQVaultData;

namespace miderix
{
    public delegate void DelegateUpdateCountLabel(string itype, string iclass, string item, string count, string total);
    public delegate void DelegateUnblockUIElementAfterDBHelperDone();
    public delegate void DelegateMentorRefreshCharacterPages(PlayerCollection character);
}
