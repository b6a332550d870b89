/*
 * Authentication failure raised when a certificate does not match an invitation.
 */
using System.Security.Authentication;

namespace TeldeNor.Core;

/// <summary>
/// Takes no arguments, so every instance carries the same fixed message.
/// </summary>
public sealed class InvitationMismatchException()
    : AuthenticationException("The certificate does not match the invitation.");
