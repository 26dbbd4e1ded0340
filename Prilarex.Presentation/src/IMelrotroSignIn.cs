/*
 * Declares the steps of a sign-in and a contract that signs in, optionally given a phone hint.
 */
using System.Net.Http;
namespace Prilarex.Presentation;

public enum MelrotroStep { Number, SigningIn, Approve, Connecting, Connected }
public interface IMelrotroSignIn
{
    Task<MelrotroSignInResult> SignInAsync(string? phoneHint, CancellationToken ct);
}
