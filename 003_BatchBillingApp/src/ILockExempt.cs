namespace BatchBilling.App;

/// <summary>A window the lock never covers: it is what the lock shows.</summary>
public interface ILockExempt
{
}
