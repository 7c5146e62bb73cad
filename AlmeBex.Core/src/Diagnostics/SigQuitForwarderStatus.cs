/*
 * Outcome of installing the SIGQUIT forwarder; NotAttempted is the default value.
 */
namespace AlmeBex.Core.Diagnostics;

public enum SigQuitForwarderStatus
{
    NotAttempted,
    Installed,
    Failed,
}
