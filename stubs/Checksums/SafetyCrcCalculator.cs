// Stand-in for the safety utilities library's checksums (not available here): the Ethernet
// CRC-32 over a whole buffer, as Crc32.ComputeChecksum computes it over a range.
namespace PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums
{
    public class SafetyCrcCalculator
    {
        public uint CalculateEther32Crc(uint startValue, byte[] data)
        {
            return Crc32.Compute(startValue, data);
        }
    }
}
