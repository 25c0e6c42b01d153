/*
 * Outcome of a check, endpoint or run; Pending is the zero default.
 */
namespace ApiConnectivityCheck.Models;

public enum ResultKind
{
    Pending = 0,
    Ok = 1,
    Warn = 2,
    Ng = 3,
    Skipped = 4,
    Canceled = 5
}
