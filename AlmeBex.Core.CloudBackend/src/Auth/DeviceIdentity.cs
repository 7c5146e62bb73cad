/*
 * Immutable pair of a device id and name, compared by value.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public readonly record struct DeviceIdentity(string Id, string Name);
