namespace Calletec.Infrastructure.Hostinger;

/// <summary>One of the account's virtual servers as the VPS API lists it.</summary>
public sealed record HostingerVirtualMachine(int Id, string Hostname, HostingerVmState State, string? Ipv4 = null);
