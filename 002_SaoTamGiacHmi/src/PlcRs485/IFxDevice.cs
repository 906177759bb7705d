/*
 * PLC device access by device name: reads runs of bits or words, and writes one bit or one
 * numbered word.
 */
using System;

namespace PlcRs485;

public interface IFxDevice : IDisposable
{
    string Link { get; }
    bool[] ReadBits(string dev, int start, int count);
    short[] ReadWords(string dev, int start, int count);
    bool WriteBit(string dev, int num, bool on);
    bool WriteWord(int dNum, int value);
}
