/*
 * Three unlock results: unlocked, wrong PIN, or sign-in required.
 */
namespace Zalralix.Services;

public enum UnlockResult
{
    Unlocked,
    WrongPin,
    SignInRequired
}
