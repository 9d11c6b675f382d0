/*
 * Explicit values keep each key's number fixed even if members are reordered.
 */
namespace LanriNia.Models;

internal enum StorageServiceKeys
{
    LastSignInDate = 1,
    IsStarted = 2,
    AuthToken = 3,
    ServerLocation = 4,
    AccountName = 5,
    SubscriptionExpiredSoonMessageDate = 6
}
