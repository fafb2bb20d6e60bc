/*
 * Lists the possible outcomes of checking for an application update.
 */
namespace NorvaNor.Infrastructure.Updates;

public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Required,
    Unsupported,
    InvalidSignature,
    Offline,
}
