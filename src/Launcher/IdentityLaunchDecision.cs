/*
 * Three identity decisions before launch: launch, sign in, guest mint.
 */
namespace BrileTec.Launcher;

internal enum IdentityLaunchDecision
{
    Launch = 0,
    SignInRequired = 1,
    GuestMintRequired = 2,
}
