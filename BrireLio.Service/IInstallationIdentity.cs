/*
 * Declares a contract for signing raw bytes into a string and obtaining a peer identity pair.
 */
using System;

namespace BrireLio.Service;

public interface IInstallationIdentity
{
    string Sign(ReadOnlySpan<byte> message);
    (string peerId, string spki) EnsureIdentity();
}
