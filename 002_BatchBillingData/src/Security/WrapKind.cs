namespace BatchBilling.Data.Security;

/// <summary>
/// The shape a wrap takes — what may open it, not what it protects.
///
/// <para>Declaration order is deliberate, but a vault file names the kind as a
/// string and never as a number: reordering or adding members must not silently
/// reinterpret an existing file.</para>
/// </summary>
public enum WrapKind
{
    /// <summary>Operator knows a passphrase. Type it at each startup.</summary>
    Passphrase,

    /// <summary>Machine supplies a key from somewhere the operator cannot read,
    /// so the deployment can start with nobody present.</summary>
    Service,

    /// <summary>A code printed and filed somewhere secure, for when the passphrase
    /// is lost and there is no other way back in.</summary>
    Recovery,
}
