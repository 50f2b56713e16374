/*
 * Runs ESI2SDDConverter through IExternalConverter on ESI text built by EsiText in a temporary
 * directory. It then reads the written SDD with XPath and checks the channels, the F-parameters,
 * the default parameter blob and the .crc file beside the SDD. The standard module is three PDOs
 * (TxPdo, RxPdo, SafetyParaMapping) plus a profile. Each failure test swaps one substring in that
 * module and expects an ApplicationException whose message holds the error's name, with neither
 * output file left behind. Argument checks expect an ArgumentException instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using PELTELOR.ElreVia.DeviceEditorEthercat.ExternalConverter;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;
using Xunit;

// TestHelper.DataManipulationManager is static: no test may run beside the one that sets it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory from the
    /// constructor and loses it in Dispose.
    /// </summary>
    public class ESI2SDDConverterTests : IDisposable
    {
        // 6-byte frame: command, three BOOL bits and 5 bits of padding, CRC_0, connection ID.
        const string TX = "#x6000:1:8:Cmd:USINT;#x6001:1:1:In 1:BOOL;#x6001:2:1:In 2:BOOL;#x6001:3:1:In 3:BOOL;0::5::;#x6000:2:16:CRC_0:UINT;#x6000:3:16:ConnID:UINT";
        // 7-byte frame: command, 16-bit data, CRC_0, connection ID.
        const string RX = "#x7000:1:8:Cmd:USINT;#x7001:1:16:Out:UINT;#x7000:2:16:CRC_0:UINT;#x7000:3:16:ConnID:UINT";
        // Connection parameters, then 40 bits of vendor parameters.
        const string MAP = "#xE901:7:16:SafeInDataTyp:UINT;#xE901:4:16:Watchdog:UINT;#xE901:8:16:SafeOutDataTyp:UINT;#x8000:1:1:Enable:BOOL;0::15::;#x8000:3:16:Filter:UINT;#x8000:4:8:Mode:USINT";
        /// <summary>
        /// Defines DT8000 with Filter as UINT and Mode of enum type DT8000EN04 (Single 0, Dual 1),
        /// and gives object #x8000's Filter a minimum of 1, a maximum of 1000 and a default of
        /// #x000A. The F-parameter test expects these as Mode's enum values, Filter's range and its
        /// default 10.
        /// </summary>
        const string PROFILE = "<Profile><Dictionary><DataTypes>"
            + "<DataType><Name>DT8000</Name><SubItem><SubIdx>3</SubIdx><Name>Filter</Name><Type>UINT</Type></SubItem><SubItem><SubIdx>4</SubIdx><Name>Mode</Name><Type>DT8000EN04</Type></SubItem></DataType>"
            + "<DataType><Name>DT8000EN04</Name><EnumInfo><Text>Single</Text><Enum>0</Enum></EnumInfo><EnumInfo><Text>Dual</Text><Enum>1</Enum></EnumInfo></DataType>"
            + "</DataTypes><Objects><Object><Index>#x8000</Index><Type>DT8000</Type><Info>"
            + "<SubItem><Name>Filter</Name><Info><MinValue>1</MinValue><MaxValue>1000</MaxValue><DefaultValue>#x000A</DefaultValue></Info></SubItem>"
            + "</Info></Object></Objects></Dictionary></Profile>";
        const string IDENT = "#x00001001";
        const string DEVICE = "Safe device";

        private readonly string _stDir;
        private readonly string _stEsiFile;
        private readonly string _stSddFile;
        /// <summary>
        /// Set by Convert and read by Nodes and Values, so those two work only after a conversion
        /// succeeded.
        /// </summary>
        private XmlDocument _sdd;

        public ESI2SDDConverterTests()
        {
            // The GUID in the name keeps the directories of separate tests apart.
            _stDir = Path.Combine(Path.GetTempPath(), "esi2sdd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_stDir);
            _stEsiFile = Path.Combine(_stDir, "device.xml");
            _stSddFile = Path.Combine(_stDir, "device.sdd");
        }

        public void Dispose()
        {
            // The recursive delete also removes the ESI, SDD and .crc files the test left.
            Directory.Delete(_stDir, true);
        }

        private static string StandardModule(string stTx = TX, string stRx = RX, string stMap = MAP, string stExtra = PROFILE)
        {
            // Module computes the Crc32 attribute over the finished body, so every variant built
            // here carries a matching checksum.
            return EsiText.Module(IDENT, EsiText.Pdo("TxPdo", stTx) + EsiText.Pdo("RxPdo", stRx) + EsiText.Pdo("SafetyParaMapping", stMap) + stExtra);
        }

        /// <summary>
        /// Converts as the device editor does and loads the SDD that was written.
        /// </summary>
        private byte[] Convert(string stEsi, string stIdent = IDENT)
        {
            File.WriteAllText(_stEsiFile, stEsi);
            IExternalConverter converter = new ESI2SDDConverter();
            byte[] byParamData;
            converter.GenerateDevice(_stEsiFile, DEVICE, _stSddFile, stIdent, out byParamData);
            _sdd = new XmlDocument();
            _sdd.Load(_stSddFile);
            return byParamData;
        }

        private XmlNode[] Nodes(string stXPath)
        {
            return _sdd.SelectNodes(stXPath).Cast<XmlNode>().ToArray();
        }

        private string[] Values(string stXPath)
        {
            // For attribute nodes, Value is the attribute text, which is what every assertion
            // compares.
            return Nodes(stXPath).Select(node => node.Value).ToArray();
        }

        private void AssertFailsWith(string stEsi, string stIdent, string stExpected)
        {
            // ThrowsAny also accepts types derived from ApplicationException.
            ApplicationException ex = Assert.ThrowsAny<ApplicationException>(() => Convert(stEsi, stIdent));
            Assert.Contains(stExpected, ex.Message);
            // Neither output may exist after a failure, even when files were there before.
            Assert.False(File.Exists(_stSddFile));
            Assert.False(File.Exists(_stSddFile + ".crc"));
        }

        /// <summary>
        /// Converts the standard module with stFrom replaced by stTo and expects the error named.
        /// </summary>
        private void AssertBroken(string stFrom, string stTo, string stExpected)
        {
            // Fails the test if stFrom appears nowhere, so a mistyped case cannot pass by
            // converting the unchanged module.
            Assert.Contains(stFrom, TX + RX + MAP + PROFILE);
            // The replacement is applied to all four parts, so stFrom may come from a PDO or from
            // the profile.
            string stModule = StandardModule(TX.Replace(stFrom, stTo), RX.Replace(stFrom, stTo), MAP.Replace(stFrom, stTo), PROFILE.Replace(stFrom, stTo));
            AssertFailsWith(EsiText.Esi(stModule), IDENT, stExpected);
        }

        [Fact]
        public void ConvertsTheModuleWithTheIdent()
        {
            string stOther = EsiText.Module("#x00001002",
                EsiText.Pdo("TxPdo", "#x6100:1:8:Cmd:USINT;#x6101:1:16:Temp:INT;#x6100:2:16:CRC_0:UINT;#x6100:3:16:ConnID:UINT")
                + EsiText.Pdo("RxPdo", "#x7100:1:8:Cmd:USINT;#x7101:1:8:Level:USINT;#x7100:2:16:CRC_0:UINT;#x7100:3:16:ConnID:UINT")
                + EsiText.Pdo("SafetyParaMapping", "#xE901:7:16:SafeInDataTyp:UINT;#xE901:4:16:Watchdog:UINT;#xE901:8:16:SafeOutDataTyp:UINT;#x8100:1:16:Delay:UINT"));
            // Takes the Crc32 attribute text as written, with its #x prefix, since device_info
            // must repeat it.
            string stCrc32 = Regex.Match(stOther, "Crc32=\"([^\"]*)\"").Groups[1].Value;

            // stOther comes first and the standard module second; only the #x00001002 module may
            // be converted, as the Temp, Level and Delay names show.
            Convert(EsiText.Esi(stOther, StandardModule()), "#x00001002");

            Assert.Equal(new[] { DEVICE }, Values("/safety_device_facet/@name"));
            Assert.Equal(new[] { "device.sdd" }, Values("//info/@file_id"));
            // device_info is the ESI file's name without its directory, the device name and the
            // module's Crc32, joined by ", ".
            Assert.Equal(new[] { "device.xml, " + DEVICE + ", " + stCrc32 }, Values("//info/@device_info"));
            Assert.Equal(new[] { "Temp" }, Values("//inputs/channel/@description"));
            Assert.Equal(new[] { "Level" }, Values("//outputs/channel/@description"));
            // With no SRA PDO there is no SRA Parameter Info entry, unlike in
            // WritesTheFParametersAndTheirDefaultBlob.
            Assert.Equal(new[] { "FSoE address", "Connection ID", "SafeInDataTyp", "Watchdog", "SafeOutDataTyp", "Delay", "Device Info", "Creator Info" }, Values("//param/@name"));
        }

        [Fact]
        public void WritesInputsAndOutputsOfTheFrames()
        {
            Convert(EsiText.Esi(StandardModule()));

            // TX is 8+3+5+16+16 = 48 bits, and of these only the three BOOLs become a data
            // channel.
            Assert.Equal(new[] { "48" }, Values("//inputs/@bit_length"));
            XmlNode[] inputs = Nodes("//inputs/channel");
            Assert.Single(inputs);
            // The three bits form one struct at bit 8, right after Cmd, with a length of 3.
            Assert.Equal(new[] { "struct", "8", "3", "byte" }, new[] { "type", "bit_offset", "bit_length", "logical_type" }.Select(a => inputs[0].Attributes[a].Value));
            Assert.Equal(new[] { "0", "1", "2" }, Values("//inputs/channel/channel/@bit_offset"));
            Assert.Equal(new[] { "In 1", "In 2", "In 3" }, Values("//inputs/channel/channel[@type='bits' and @bit_length='1']/@description"));

            // RX is 8+16+16+16 = 56 bits, and Out sits at bit 8 after Cmd.
            Assert.Equal(new[] { "56" }, Values("//outputs/@bit_length"));
            XmlNode[] outputs = Nodes("//outputs/channel");
            Assert.Single(outputs);
            Assert.Equal(new[] { "uint", "8", "16", "Out" }, new[] { "type", "bit_offset", "bit_length", "description" }.Select(a => outputs[0].Attributes[a].Value));
        }

        [Fact]
        public void WritesTheFParametersAndTheirDefaultBlob()
        {
            // A PDO marked SRA_Parameter adds the SRA Parameter Info entry.
            string stSra = EsiText.Pdo("SafetyParaMapping", "#xF000:1:32:SRA CRC:UDINT", " SRA_Parameter=\"true\"");

            byte[] byParamData = Convert(EsiText.Esi(StandardModule(stExtra: PROFILE + stSra)));

            string[] names = { "FSoE address", "Connection ID", "SafeInDataTyp", "Watchdog", "SafeOutDataTyp", "Enable", "Filter", "Mode", "SRA Parameter Info", "Device Info", "Creator Info" };
            Assert.Equal(names, Values("//param[@type!='blob']/@name"));
            // IDs run from 1 to 11 in the order of names.
            Assert.Equal(Enumerable.Range(1, names.Length).Select(i => i.ToString()), Values("//param[@type!='blob']/@id"));
            // Connection ID takes bits 0 to 15 and FSoE address 16 to 31. The mapping follows from
            // bit 32 in 16-bit steps: Enable gets 16 bits (1 bit plus 15 of padding), and Mode
            // starts at 112.
            Assert.Equal(new[] { "16", "0", "32", "48", "64", "80", "96", "112" }, Values("//param[@type!='blob' and @type!='text']/@bit_offset"));
            Assert.Equal(new[] { "100", "ms" }, Values("//param[@name='Watchdog']/@*[name()='default_value' or name()='unit']"));
            Assert.Equal(new[] { "2" }, Values("//param[@name='SafeInDataTyp']/@default_value"));
            Assert.Equal(new[] { "5" }, Values("//param[@name='SafeOutDataTyp']/@default_value"));
            Assert.Equal(new[] { "0", "Not active", "1", "Active" }, Values("//param[@name='Enable' and @type='enum']/enum_value/@*"));
            Assert.Equal(new[] { "0", "Single", "1", "Dual" }, Values("//param[@name='Mode' and @type='enum']/enum_value/@*"));
            Assert.Equal(new[] { "10", "1", "1000" }, Values("//param[@name='Filter']/@default_value | //param[@name='Filter']/range/@*"));
            Assert.Equal(Values("//info/@device_info"), Values("//param[@name='Device Info']/@default_value"));
            Assert.StartsWith("PELTELOR.ElreVia.SafetyESIConverter.SK1, V", Values("//param[@name='Creator Info']/@default_value").Single());

            // Little-endian values at those offsets: Connection ID 1, FSoE address 1,
            // SafeInDataTyp 2, Watchdog 100, SafeOutDataTyp 5, Enable 0, Filter 10, then Mode 0 as
            // one byte, 15 bytes in all.
            byte[] byData = { 1, 0, 1, 0, 2, 0, 100, 0, 5, 0, 0, 0, 10, 0, 0 };
            // The blob is those 15 bytes followed by their plain CRC-32 in BitConverter byte
            // order, 19 bytes in all.
            Assert.Equal(byData.Concat(BitConverter.GetBytes(System.IO.Hashing.Crc32.HashToUInt32(byData))), byParamData);
            // The blob parameter's default_value holds the same bytes as decimals joined by
            // commas.
            Assert.Equal(new[] { string.Join(",", byParamData) }, Values("//param[@type='blob']/@default_value"));
        }

        [Fact]
        public void WritesTheCrcOfTheSddBesideIt()
        {
            Convert(EsiText.Esi(StandardModule()));

            byte[] byCrc = File.ReadAllBytes(_stSddFile + ".crc");
            // The .crc file holds exactly the 4 bytes of the CRC-32 over the whole SDD file.
            Assert.Equal(BitConverter.GetBytes(System.IO.Hashing.Crc32.HashToUInt32(File.ReadAllBytes(_stSddFile))), byCrc);
        }

        [Theory]
        [InlineData(0, null, "stNativeDesc")]
        [InlineData(0, "", "stNativeDesc")]
        [InlineData(1, null, "stDeviceName")]
        [InlineData(1, "", "stDeviceName")]
        [InlineData(2, null, "stSDDFile")]
        [InlineData(2, "", "stSDDFile")]
        [InlineData(3, null, "stModuleIdent")]
        [InlineData(3, "", "stModuleIdent")]
        public void RejectsAMissingArgument(int iArg, string stValue, string stParamName)
        {
            // A valid ESI file exists, so only the argument under test can be at fault.
            File.WriteAllText(_stEsiFile, EsiText.Esi(StandardModule()));
            string[] args = { _stEsiFile, DEVICE, _stSddFile, IDENT };
            args[iArg] = stValue;
            byte[] byParamData;

            // Null and empty are both rejected, and ParamName must name the converter's own
            // parameter.
            ArgumentException ex = Assert.ThrowsAny<ArgumentException>(() => new ESI2SDDConverter().GenerateDevice(args[0], args[1], args[2], args[3], out byParamData));
            Assert.Equal(stParamName, ex.ParamName);
            Assert.Contains("InvalidParameter", ex.Message);
        }

        [Theory]
        [InlineData("#x00009999", "", "NoSafetyModule")]
        [InlineData(IDENT, "In 3", "ESICrcError")]
        public void FailsOnAWrongModuleAndRemovesOldFiles(string stIdent, string stChanged, string stExpected)
        {
            string stEsi = EsiText.Esi(StandardModule());
            // Files from an earlier run must be gone after the failure too.
            File.WriteAllText(_stSddFile, "old");
            File.WriteAllText(_stSddFile + ".crc", "old");

            // "In 3" is replaced after Module computed Crc32, so the stored checksum no longer
            // matches the module text. An empty stChanged keeps the text, so only the unknown
            // ident can fail.
            AssertFailsWith(stChanged.Length > 0 ? stEsi.Replace(stChanged, "In 4") : stEsi, stIdent, stExpected);
        }

        [Theory]
        [InlineData("0::5::", "0::14::")]  // 57 bits: seven bytes and one bit
        [InlineData("0::5::", "0::21::")]  // an 8-byte frame
        public void RejectsATelegramOfWrongLength(string stFrom, string stTo)
        {
            // The standard TX is 48 bits; these cases make it 57 and 64.
            AssertBroken(stFrom, stTo, "ESITelegramLengthError");
        }

        [Fact]
        public void RejectsADataChannelThatIsNotOneTwoOrFourBytes()
        {
            // The frame stays at 48 bits (8+1+1+4+2+16+16), so the telegram length cannot be what
            // fails.
            AssertBroken("#x6001:3:1:In 3:BOOL;0::5::", "#x6001:3:4:In 3:USINT;0::2::", "ESIChannelError");
        }

        [Theory]
        [InlineData("Mode:USINT", "Mode:FOO", "UnknownDataType")]
        [InlineData("#x6001:3:1:In 3:BOOL;0::5::", "#x6001:3:2:In 3:BOOL;0::4::", "DataTypeLengthMismatch")]
        public void RejectsAnUnknownOrMisfitDataType(string stFrom, string stTo, string stExpected)
        {
            // The second case also keeps 48 bits: a BOOL of 2 bits plus 4 bits of padding.
            AssertBroken(stFrom, stTo, stExpected);
        }

        [Fact]
        public void RejectsAPdoEntryWithoutSubIndex()
        {
            // The empty part makes EsiText leave out the SubIndex element.
            AssertBroken("#x6001:2:1:In 2:BOOL", "#x6001::1:In 2:BOOL", "TxOrRxPdoMissingSubIndex");
        }

        [Theory]
        [InlineData("#xE901:4:", "#xE901:5:", "MissingConnectionParameter")]
        [InlineData("#xE901:7:16:SafeInDataTyp:UINT;#xE901:4:16:Watchdog:UINT", "#xE901:4:16:Watchdog:UINT;#xE901:7:16:SafeInDataTyp:UINT", "InvalidConnectionParamLength")]
        public void RejectsMissingOrMisplacedConnectionParameters(string stFrom, string stTo, string stExpected)
        {
            // The first case turns Watchdog's subindex 4 into 5; the second swaps SafeInDataTyp
            // and Watchdog, keeping both present.
            AssertBroken(stFrom, stTo, stExpected);
        }

        [Theory]
        [InlineData("<MaxValue>1000</MaxValue>", "", "InvalidMinMax")]
        [InlineData("<Type>DT8000EN04</Type>", "<Type>DT8000EN05</Type>", "DataTypeNotFound")]
        [InlineData("<DefaultValue>#x000A</DefaultValue>", "<DefaultValue>0x000A</DefaultValue>", "InvalidSubItemInfo")]
        public void RejectsAnInvalidProfile(string stFrom, string stTo, string stExpected)
        {
            // The cases are Filter without a maximum, Mode pointing at an undefined data type, and
            // a default value with a 0x prefix instead of #x.
            AssertBroken(stFrom, stTo, stExpected);
        }

        [Fact]
        public void RejectsASecondBuildThatDiffers()
        {
            // The hook appends " changed" to any value handed to it with id
            // ESIConverterDeviceName. With the hook set, the conversion must end in XMLError and
            // leave no files.
            TestHelper.DataManipulationManager = new DeviceNameChanger();
            try
            {
                AssertFailsWith(EsiText.Esi(StandardModule()), IDENT, "XMLError");
            }
            finally
            {
                // Reset in finally so that a failed assertion cannot leave the static hook set for
                // later tests.
                TestHelper.DataManipulationManager = null;
            }
        }

        private class DeviceNameChanger : IDataManipulationManager
        {
            public object ManipulateIncomingObject(object value, string id)
            {
                return id == "ESIConverterDeviceName" ? value + " changed" : value;
            }
        }
    }
}
