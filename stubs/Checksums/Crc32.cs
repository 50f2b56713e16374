// Stand-in for the safety utilities library's checksums (not available here): the Ethernet
// CRC-32 (polynomial 0x04C11DB7, reflected, final XOR 0xFFFFFFFF), computed by System.IO.Hashing.
using System;
using System.IO.Hashing;

namespace PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums
{
    public class Crc32
    {
        /// <summary>
        /// CRC-32 over data[start..stop], stop included. The register starts at startValue XOR
        /// 0xFFFFFFFF, so a start value of 0 gives the plain CRC-32.
        /// </summary>
        public uint ComputeChecksum(byte[] data, int start, int stop, uint startValue)
        {
            return Compute(startValue, new ReadOnlySpan<byte>(data, start, stop - start + 1));
        }

        internal static uint Compute(uint startValue, ReadOnlySpan<byte> data)
        {
            Crc32ParameterSet ether32 = Crc32ParameterSet.Create(0x04C11DB7, startValue ^ 0xFFFFFFFF, 0xFFFFFFFF, true);
            return System.IO.Hashing.Crc32.HashToUInt32(ether32, data);
        }
    }
}
