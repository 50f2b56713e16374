using System.Text;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.Tests
{
    /// <summary>
    /// Writes ESI text for the tests. A PDO is given as entries "index:subindex:bitlen:name:type"
    /// separated by ';'; an empty part leaves its element out.
    /// </summary>
    internal static class EsiText
    {
        internal static string Pdo(string stTag, string stEntries, string stAttributes = "")
        {
            StringBuilder builder = new StringBuilder("<" + stTag + stAttributes + ">");
            string[] elements = { "Index", "SubIndex", "BitLen", "Name", "DataType" };
            foreach (string stEntry in stEntries.Split(';'))
            {
                string[] parts = stEntry.Split(':');
                builder.Append("<Entry>");
                for (int i = 0; i < elements.Length; i++)
                {
                    if (parts[i].Length > 0)
                    {
                        builder.Append("<" + elements[i] + ">" + parts[i] + "</" + elements[i] + ">");
                    }
                }
                builder.Append("</Entry>");
            }
            return builder.Append("</" + stTag + ">").ToString();
        }

        /// <summary>
        /// A module whose Crc32 is the CRC-32 of its bytes after the opening tag, end tag included.
        /// </summary>
        internal static string Module(string stIdent, string stInner)
        {
            string stBody = "<Type ModuleIdent=\"" + stIdent + "\">Module</Type>" + stInner + "</Module>";
            uint crc = System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(stBody));
            return "<Module Crc32=\"#x" + crc.ToString("X8") + "\">" + stBody;
        }

        internal static string Esi(params string[] modules)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><EtherCATInfo><Descriptions><Modules>"
                + string.Concat(modules) + "</Modules></Descriptions></EtherCATInfo>";
        }
    }
}
