/*
 * Raw byte channel: Send a frame, then Receive up to maxLen reply bytes.
 */
using System;

namespace PlcRs485;

public interface ITransport : IDisposable
{
    void Send(byte[] data);
    byte[] Receive(int maxLen, int idleMs);
    string Name { get; }
}
