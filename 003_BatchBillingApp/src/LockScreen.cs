/*
 * Lists seven distinct screen values, from Register through Remittances, for lock-related code to
 * tell screens apart.
 */
namespace BatchBilling.App;

public enum LockScreen
{
    Register,
    ClientUnits,
    BatchHistory,
    ControlNumbers,
    Settings,
    RateBuilder,
    Remittances
}
