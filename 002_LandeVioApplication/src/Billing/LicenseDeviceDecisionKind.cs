/*
 * Outcome of a licence device check: known device, same-machine reinstall, newly allowed new
 * device, or denied.
 */
namespace LandeVio.Application.Billing;

public enum LicenseDeviceDecisionKind
{
    KnownDevice,
    ReinstallSameMachine,
    NewDeviceAllowed,
    Denied
}
