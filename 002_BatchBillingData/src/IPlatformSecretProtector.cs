namespace BatchBilling.Data;

/// <summary>
/// Protects a small secret with credentials the *logged-in user* holds.
///
/// <para>This is the boundary everything on unattended restart depends on, so
/// it is stated plainly: it stops the machine being carried away, it does
/// <em>not</em> stop code running as the same user — which is exactly what a
/// scheduled-task service runs as, and why it cannot be the deployment's only lock.</para>
///
/// <para><paramref name="purpose"/> is mixed into the protection as optional
/// entropy. On Windows it acts as a secondary password that must be supplied to
/// unprotect — useful as an extra wrap — but it is <em>not</em> a boundary
/// against other code in the same user context: that process holds the same
/// user secrets and can simply ask DPAPI for the plaintext. In this design it
/// distinguishes service records from operator records inside one vault, it is
/// not what keeps an attacker out.</para>
/// </summary>
internal interface IPlatformSecretProtector
{
    /// <summary>
    /// The purpose must be the same bytes on Unprotect as on Protect, or the platform refuses and
    /// Unprotect returns null.
    /// </summary>
    byte[] Protect(byte[] plaintext, byte[] purpose);

    /// <returns><c>null</c> if the platform refuses — wrong user, wrong machine,
    /// or corrupted wrap — rather than yielding garbage the caller might then trust.</returns>
    byte[]? Unprotect(byte[] ciphertext, byte[] purpose);
}
