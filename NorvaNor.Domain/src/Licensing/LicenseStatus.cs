/*
 * Lists licence check outcomes; Missing is the default value.
 */
namespace NorvaNor.Domain.Licensing;

/// The licence verdict over the six states derived at startup

public enum LicenseStatus
{
    Missing,
    Invalid,
    Valid,
    Grace,
    Expired,
    ClockRollback
}
