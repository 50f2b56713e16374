/*
 * Turns an EtherCAT safety module description (ESI) into an FSoE safety device facet: one
 * parameter facet with a packed, CRC-protected parameter blob, plus an I/O structure of input and
 * output channels. CreateSafeXML is the entry point. It first calls CreateParameters, which
 * validates the safety parameter mapping, gives ids and bit offsets to the entries, reads enums,
 * ranges and defaults from the profile dictionary, and packs the numeric defaults into bytes
 * followed by a CRC. It then calls CreateIoStructure, which lays out the Tx and Rx PDOs as
 * channels through CreateChannelTypes. Index strings, numeric texts and data type names are read
 * through GetIndex, GetHexValueLong, CheckDataType and GetDataType. Validation failures go to the
 * ExceptionFactory passed to the constructor, which is the only state the builder keeps between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule;
using PELTELOR.ElreVia.SafetyUtilities.SK1;
using PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    /// <summary>
    /// Each method works only on its arguments, its locals and the exception factory, so one
    /// instance can build several facets one after another.
    /// </summary>
    [ConditionalActivateMessages("AP.Safety")]
    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "intended like this")]
    internal class SDDBuilder
    {
        /// <summary>
        /// Bit counts used in the layout arithmetic. BITS7 is added before dividing by BITS_IN_BYTE
        /// to round a bit count up to whole bytes, e.g. (41 + 7) / 8 = 6.
        /// </summary>
        private const int BITS_IN_BYTE = 8;
        private const int BITS7 = 7;
        private const int BITS16 = 16;
        private const int BITS32 = 32;
        /// <summary>
        /// Upper bound for object indexes accepted as I/O channels, and for the FSoE address and
        /// connection ID ranges.
        /// </summary>
        private const int INDEX_RANGE_END = 0xFFFF;

        /// <summary>
        /// Compared against type names that have already been lower-cased, so this constant must
        /// stay lower case.
        /// </summary>
        private const string DATATYPEBOOL = "bool";
        /// <summary>
        /// Marks a hexadecimal number in ESI strings. The helpers compare it after lower-casing the
        /// input, so "#X" is accepted as well.
        /// </summary>
        private const string PREFIX_HEXNUMBER = "#x";

        /// <summary>
        /// Receives each validation check in this class as an Assert call with an ErrorID and an
        /// ErrorDetail that name the failed rule.
        /// </summary>
        private ExceptionFactory _exFactory;

        public SDDBuilder(ExceptionFactory exFactory)
        {
            _exFactory = exFactory;
        }

        /// <summary>
        /// Builds the whole facet for one device. The parameter facet must be created before the
        /// protocol's F-Parameter blob section, because that section's length comes from
        /// byParamData. CreateParameters fills byParamData with the packed defaults plus a 4-byte
        /// CRC, and the same bytes are also handed back to the caller.
        /// </summary>
        internal safety_device_facet CreateSafeXML(string stDeviceName, string fileID, string deviceInfo, string creatorInfo, EtherCATInfoDescriptionsModule safetymodule, out byte[] byParamData)
        {
            safety_device_facet createdSafeXML = new safety_device_facet();
            createdSafeXML.name = stDeviceName;
            createdSafeXML.info = new safety_device_facetInfo();
            createdSafeXML.info.file_id = fileID;
            createdSafeXML.info.device_info = deviceInfo;
            createdSafeXML.info.creator_info = creatorInfo;

            safety_device_facetProtocol_info protocol = new safety_device_facetProtocol_info();
            protocol.name = "FSoE SDD V1.0";
            protocol.protocol_type = new safety_device_facetProtocol_infoProtocol_type();
            protocol.protocol_type.Value = 0x0201; // CoE
            protocol.protocol_type.fail_safe = true;
            protocol.protocol_params_facet = 0; // FSoE 
            // The ...Specified flags tell the XML serializer to write the matching optional
            // values; if a flag is false, protocol_params_facet or module_adr_param is left out of
            // the output.
            protocol.protocol_params_facetSpecified = true;
            protocol.module_adr_param = 1;
            protocol.module_adr_paramSpecified = true;

            createdSafeXML.protocol_info = protocol;

            // Only the safety parameter mapping and the profile dictionary of the module are used
            // for the parameters. The two info texts become read-only text parameters at the end
            // of the list.
            params_facetType paramsFacet = CreateParameters(safetymodule.SafetyParaMapping, safetymodule.Profile, out byParamData, deviceInfo, creatorInfo);

            createdSafeXML.parameters = new params_facetType[] { paramsFacet };

            safety_device_facetProtocol_infoBlob_section blobSectionParam = new safety_device_facetProtocol_infoBlob_section();
            blobSectionParam.bit_offset = 0;
            // The length covers data and CRC, e.g. 10 data bytes plus the 4-byte CRC give 14 bytes
            // and a bit_length of 112.
            blobSectionParam.bit_length = (uint)(byParamData.Length * BITS_IN_BYTE);
            blobSectionParam.name = "F-Parameter";
            blobSectionParam.type = "protocol_config";

            protocol.stack_params_info = new safety_device_facetProtocol_infoBlob_section[] { blobSectionParam };

            // Built last; it depends only on the two PDO arrays and not on the parameter blob.
            createdSafeXML.io_structure = CreateIoStructure(safetymodule.RxPdo, safetymodule.TxPdo);

            return createdSafeXML;
        }

        /// <summary>
        /// Builds the input and output sections, each holding the channel list and total bit length
        /// returned by CreateChannelTypes for its PDO array.
        /// </summary>
        private safety_device_facetIo_structure CreateIoStructure(PdoType[] rxpdo, PdoType[] txpdo)
        {
            uint inputsBitLength = 0;
            uint outputsBitLength = 0;

            // SDD generation mandates the byte ordering in the inputs and outputs of the
            // safety telegram to be reversed.
            // It is also convenient that connection state for inputs and outputs are put into the 
            // safety telegram in the same order as stated in the ESI description. E.g.: connection_state_1 = input = data is beeing send from device to FSoE master
            // connection_state_2 = output = data is being sent from FSoE master to device.
            List<channelType> ioInput = CreateChannelTypes(txpdo, out inputsBitLength);
            List<channelType> ioOutput = CreateChannelTypes(rxpdo, out outputsBitLength);

            safety_device_facetIo_structure createdIOStructure = new safety_device_facetIo_structure();
            // Declares Intel (little-endian) ordering for the channel values rather than Motorola
            // (big-endian) ordering.
            createdIOStructure.motorola = false;

            io_sectionType inputs = new io_sectionType();
            inputs.channel = ioInput.ToArray();
            inputs.bit_length = inputsBitLength;
            createdIOStructure.inputs = inputs;

            io_sectionType outputs = new io_sectionType();
            outputs.channel = ioOutput.ToArray();
            outputs.bit_length = outputsBitLength;
            createdIOStructure.outputs = outputs;

            return createdIOStructure;
        }

        /// <summary>
        /// Lays out the channels of one direction. A single running bit offset advances by each
        /// entry's BitLen, whether the entry is kept or not, and continues across all PDOs in the
        /// array; its final value is returned in uiBitLength. Entries of bit type are split into
        /// 1-bit channels grouped into byte-aligned struct channels. Entries of other types become
        /// single channels of 8, 16 or 32 bits.
        /// </summary>
        private List<channelType> CreateChannelTypes(PdoType[] pdoTypes, out uint uiBitLength)
        {
            List<channelType> localChannels = new List<channelType>();
            List<channelType> structChannels = new List<channelType>();
            channelType structChannel = null;

            uint uiStructBitLength = 0;
            uiBitLength = 0;
            bool bSafePdo;

            foreach (PdoType pdo in pdoTypes)
            {
                // Sum of this PDO's entry lengths. It must be whole bytes and decides which frame
                // layout rules apply to the entries.
                uint uiPdoLength = 0;
                foreach (PdoTypeEntry pdoEntry in pdo.Entry)
                {
                    uiPdoLength += (uint)pdoEntry.BitLen;
                }
                _exFactory.Assert((uiPdoLength % BITS_IN_BYTE == 0), ErrorID.ESITelegramLengthError, ErrorDetail.None);

                // Exactly 48 bits (6 bytes) is the short frame with one 16-bit data slot; any
                // other length is checked against the longer layout.
                if (uiPdoLength == BITS16 * 3)
                {
                    bSafePdo = true;
                }
                else
                {
                    bSafePdo = false;
                    // A longer frame needs at least 56 bits and a byte count of 3 modulo 4, i.e. 1
                    // + 4k + 2 bytes, e.g. 7 bytes (56 bits) or 11 bytes (88 bits).
                    _exFactory.Assert((uiPdoLength >= BITS16 * 3 + BITS_IN_BYTE && ((uiPdoLength / BITS_IN_BYTE) % (BITS32 / BITS_IN_BYTE)) == 3), ErrorID.ESITelegramLengthError, ErrorDetail.None);
                }

                foreach (PdoTypeEntry pdoEntry in pdo.Entry)
                {
                    bool bIsValidIoChannel = true;

                    uint index = 0, subindex = 0;
                    // Indexes may be decimal or "#x"-prefixed hex. An entry without a subindex is
                    // allowed only for index 0 and then uses subindex 0; any other index without
                    // one fails with TxOrRxPdoMissingSubIndex.
                    GetIndex(pdoEntry.Index.Value, out index);
                    if (pdoEntry.SubIndex != null)
                    {
                        GetIndex(pdoEntry.SubIndex, out subindex);
                    }
                    else
                    {
                        _exFactory.Assert(index == 0, ErrorID.ESIXmlError, ErrorDetail.TxOrRxPdoMissingSubIndex);
                        subindex = 0;
                    }

                    uint uiLength = (uint)pdoEntry.BitLen;
                    // Only the first name is used. A missing name and a missing data type both
                    // come out as null, and the type is lower-cased for the tests below.
                    string name = (pdoEntry.Name == null || pdoEntry.Name.Length == 0) ? null : pdoEntry.Name[0].Value;
                    string type = (pdoEntry.DataType == null || pdoEntry.DataType.Value == null) ? null : pdoEntry.DataType.Value.ToLowerInvariant();

                    // && binds tighter than ||, so an entry is skipped when it is an unnamed index
                    // 0 subindex 0 gap, when it has zero length, when its index is above 0xFFFF,
                    // or when it has no data type.
                    if (index == 0 && subindex == 0 && string.IsNullOrEmpty(name) || uiLength == 0 || index > INDEX_RANGE_END || string.IsNullOrEmpty(type))
                    {
                        bIsValidIoChannel = false;
                    }
                    else if (bSafePdo)
                    {
                        // FSoE telegram: "ProcessData + Status + CRC"
                        // Process Data Bit Offset should be greater than 7 because 
                        // lower 8bit are "F-Frame Length" and "FSoE Command".
                        // Process Data end should be less than 16 because lower 16bit are "CRC_Safety".
                        if (uiStructBitLength < BITS_IN_BYTE || uiStructBitLength + uiLength > BITS16)
                        {
                            bIsValidIoChannel = false;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }
                    }
                    else
                    {
                        // FSoE telegram: "ProcessData + Status + SafePara + CRC"
                        // Process Data Bit Offset should be greater than 7 because 
                        // lower 8bit are "F-Frame Length" and "FSoE Command".
                        // Process Data end should be less than (ProfSafe Length - 16) because lower 16bit are "CRC_Safety".
                        if (uiStructBitLength < BITS_IN_BYTE || uiStructBitLength + uiLength > uiPdoLength - BITS16 || (uiStructBitLength - BITS_IN_BYTE) % BITS32 + uiLength > BITS16)
                        {
                            bIsValidIoChannel = false;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }
                    }

                    if (bIsValidIoChannel)
                    {
                        channelType localChannel = new channelType();
                        // Channel offsets are the running offset, i.e. relative to the start of
                        // this section.
                        localChannel.bit_offset = uiStructBitLength;
                        localChannel.bit_length = uiLength;

                        if (pdoEntry.Name != null && pdoEntry.Name.Length > 0)
                        {
                            localChannel.description = pdoEntry.Name[0].Value;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        // type is already lower case. "bool" and names starting with "bit" become
                        // bits, other names starting with "u" become uint, and all the rest,
                        // including "real", become int.
                        switch (type)
                        {
                            case DATATYPEBOOL:
                                localChannel.type = channelTypeType.bits;
                                break;
                            default:
                                if (type.StartsWith("bit"))
                                {
                                    localChannel.type = channelTypeType.bits;
                                }
                                else if (type.StartsWith("u"))
                                {
                                    localChannel.type = channelTypeType.@uint;
                                }
                                else
                                {
                                    localChannel.type = channelTypeType.@int;
                                }

                                break;
                        }

                        if (localChannel.type == channelTypeType.bits)
                        {
                            // data type bit is always AT LEAST 1 bit long
                            for (uint uiBitCounter = 0; uiBitCounter < localChannel.bit_length; uiBitCounter++)
                            {
                                channelType bitChannel = new channelType();
                                bitChannel.bit_length = 1;
                                bitChannel.bit_offset = localChannel.bit_offset + uiBitCounter;
                                bitChannel.description = localChannel.description;
                                bitChannel.type = localChannel.type;
                                bitChannel.unit = localChannel.unit;

                                if (structChannel != null)
                                {
                                    // Masking with 0xFFFFFFF8 rounds an offset down to the start
                                    // of its byte, so a bit joins the open struct only when it is
                                    // in the same byte. Example: with a struct at 8, a bit at 13
                                    // gives 8 == 8 and a struct length of 13 - 8 + 1 = 6. A bit at
                                    // 16 gives 16 != 8 and closes the struct.
                                    if ((structChannel.bit_offset & 0xFFFFFFF8) == (bitChannel.bit_offset & 0xFFFFFFF8))
                                    {
                                        // next bit goes into current stuct
                                        structChannel.bit_length = bitChannel.bit_offset - structChannel.bit_offset + bitChannel.bit_length;
                                    }
                                    else
                                    {
                                        // start new struct
                                        structChannel.channel = new channelType[structChannels.Count];
                                        structChannels.CopyTo(structChannel.channel);
                                        structChannels.Clear();
                                        structChannel = null;
                                    }
                                }
                                else
                                {
                                    TestHelper.DoNothingButRespectCodingRules();
                                }

                                if (structChannel == null)
                                {
                                    structChannel = new channelType();
                                    // A new struct starts at the byte boundary below the bit, e.g.
                                    // a bit at 11 opens a struct at 8 with length 4. The struct is
                                    // added to the output at once so it keeps its place ahead of
                                    // later channels; its children are attached when it is closed.
                                    structChannel.bit_offset = (bitChannel.bit_offset & 0xFFFFFFF8);
                                    structChannel.bit_length = bitChannel.bit_offset - structChannel.bit_offset + bitChannel.bit_length;
                                    structChannel.type = channelTypeType.@struct;
                                    structChannel.logical_type = "byte";
                                    localChannels.Add(structChannel);
                                }

                                // bit offset of a channel, which is in a structure, has to be relative to that structure
                                bitChannel.bit_offset = bitChannel.bit_offset - structChannel.bit_offset;

                                structChannels.Add(bitChannel);
                            }
                        }
                        else
                        {
                            if (structChannel != null)
                            {
                                // a non bit data type is being process -> struct has to be finished 
                                structChannel.channel = new channelType[structChannels.Count];
                                structChannels.CopyTo(structChannel.channel);
                                structChannels.Clear();
                                structChannel = null;
                            }
                            else
                            {
                                TestHelper.DoNothingButRespectCodingRules();
                            }
                            // Non-bit channels must be exactly 8, 16 or 32 bits wide; any other
                            // width fails with ESIChannelError.
                            _exFactory.Assert(localChannel.bit_length == BITS_IN_BYTE || localChannel.bit_length == BITS16 || localChannel.bit_length == BITS32, ErrorID.ESIChannelError, ErrorDetail.None);
                            // Appended in entry order, after any struct this entry has just
                            // closed.
                            localChannels.Add(localChannel);
                        }
                    }
                    else
                    {
                        // Process Data not supported. continue to update Bit Offset
                        uint uiEndBitOffset = uiStructBitLength + uiLength;
                        // Only the start and end of the skipped entry are compared. A skipped
                        // entry from 12 to 28 gives 8 != 24 and closes the struct. A 2-bit one
                        // from 12 to 14 gives 8 == 8 and leaves it open.
                        if (structChannel != null && (uiStructBitLength & 0xFFFFFFF8) != (uiEndBitOffset & 0xFFFFFFF8))
                        {
                            structChannel.channel = new channelType[structChannels.Count];
                            structChannels.CopyTo(structChannel.channel);
                            structChannels.Clear();
                            structChannel = null;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }
                    }

                    // Entries without a data type skip the type check. All others must match their
                    // declared width, whether they became a channel or not.
                    if (!string.IsNullOrEmpty(type))
                    {
                        CheckDataType(type, (int)uiLength);
                    }
                    else
                    {
                        TestHelper.DoNothingButRespectCodingRules();
                    }

                    _exFactory.Assert(uiLength >= 0, ErrorID.ESIXmlError, ErrorDetail.TxOrRxPdoInvalidEntryBitLength);
                    // The offset advances by the entry length whether or not the entry became a
                    // channel, so gaps and CRC fields still take their space.
                    uiStructBitLength += uiLength;
                }

                // All processdata are parsed. Ignore unfinished structure. Main Parser will check input/output data length.
                _exFactory.Assert(structChannel == null, ErrorID.ESIXmlError, ErrorDetail.UnresolvedStructChannel);
            }

            // Total bits over all PDOs of this direction, skipped entries included.
            uiBitLength = uiStructBitLength;
            return localChannels;
        }

        /// <summary>
        /// Works in three stages. A first pass over the mapping checks the connection parameters
        /// and sums the lengths of the other entries into uiRollbackOffset. A second pass turns
        /// each non-SRA entry into a parameter at a running bit offset, with id, visibility, type,
        /// range and default. A last stage packs the numeric defaults into bytes, appends a CRC,
        /// and adds the blob and text parameters. Blob bits 0 to 31 belong to the two fixed FSoE
        /// parameters created first.
        /// </summary>
        private params_facetType CreateParameters(PdoType[] safetyParaMapping, ProfileType profile, out byte[] byParamData, string deviceInfo, string creatorInfo)
        {
            params_facetType parametrization = new params_facetType();
            parametrization.name = "F-Parameter";
            parametrization.motorola = false;
            parametrization.has_unit = false;

            List<params_facetTypeParam> listParams = new List<params_facetTypeParam>();

            // FSoE: SSP Parameter Slave Address
            params_facetTypeParam spFSoESlaveAddress = new params_facetTypeParam();
            spFSoESlaveAddress.bit_length = BITS16;
            spFSoESlaveAddress.id = 1;
            spFSoESlaveAddress.type = params_facetTypeParamType.int_32;
            // The address takes bits 16 to 31, above the connection ID at bits 0 to 15. With both
            // defaults at 1, the blob starts with the bytes 1, 0, 1, 0.
            spFSoESlaveAddress.bit_offset = BITS16; // HI_BYTE       
            spFSoESlaveAddress.default_value = (1).ToString();
            spFSoESlaveAddress.name = "FSoE address";
            spFSoESlaveAddress.description = "Unique FSoE slave address (dip switch setting)";

            params_facetTypeParamRange rangeFSoESlaveAddress = new params_facetTypeParamRange();
            // The address may use the full 16-bit range, 0 to 0xFFFF.
            rangeFSoESlaveAddress.lower = 0;
            rangeFSoESlaveAddress.upper = INDEX_RANGE_END;

            spFSoESlaveAddress.Items = new object[] { rangeFSoESlaveAddress };
            listParams.Add(spFSoESlaveAddress);

            // FSoE: SSP Parameter Connection ID
            params_facetTypeParam spFSoESlaveConnectionID = new params_facetTypeParam();
            spFSoESlaveConnectionID.bit_length = BITS16;
            spFSoESlaveConnectionID.id = 2;
            spFSoESlaveConnectionID.type = params_facetTypeParamType.int_32;
            spFSoESlaveConnectionID.bit_offset = 0; // LOW_BYTE     
            spFSoESlaveConnectionID.default_value = (1).ToString();
            spFSoESlaveConnectionID.name = "Connection ID";
            spFSoESlaveConnectionID.description = "Unique id for the connection to a FSoE slave";

            params_facetTypeParamRange rangeFSoESlaveConnectionID = new params_facetTypeParamRange();
            // The connection ID range starts at 1, so 0 is not offered.
            rangeFSoESlaveConnectionID.lower = 1;
            rangeFSoESlaveConnectionID.upper = INDEX_RANGE_END;

            spFSoESlaveConnectionID.Items = new object[] { rangeFSoESlaveConnectionID };
            listParams.Add(spFSoESlaveConnectionID);

            // Ids continue after the two fixed parameters. The first mapped entry gets id 3, and
            // the SRA and info text parameters take the ids after the last mapped entry.
            uint uiId = spFSoESlaveConnectionID.id + 1;
            // Mapped entries start right after the 32 bits of the fixed parameters.
            uint uiBitOffset = BITS32; // starting from index 0x4000 bit offset has to start at 32bit already

            // Sum of the bit lengths of the non-SRA entries over the whole mapping, leaving out
            // connection parameter subindexes 4, 7 and 8. It is not reset between PDOs and later
            // becomes the byte-count default of subindex 8.
            uint uiRollbackOffset = 0;
            // Set when any PDO is flagged SRA; this adds the SRA info text parameter at the end of
            // the list.
            bool bSraInfoIsPresent = false;

            foreach (PdoType pdo in safetyParaMapping)
            {
                // SRA PDOs are only noted; neither pass checks their entries or turns them into
                // parameters.
                if (pdo.SRA_ParameterSpecified && pdo.SRA_Parameter == true)
                {
                    // pdo is SRA
                    bSraInfoIsPresent = true;
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                    // Each non-SRA PDO must contain all three connection parameters. The flags and
                    // uiOffset are reset for each PDO.
                    bool nSafeInDataTypParamFound = false;
                    bool nWdTimeParamFound = false;
                    bool nFailsafeDataParamFound = false;
                    // Running bit position over this PDO's connection parameter entries only;
                    // other entries do not move it. It enforces the order of subindexes 7, 4 and
                    // 8.
                    uint uiOffset = 0;

                    foreach (PdoTypeEntry pdoEntry in pdo.Entry)
                    {
                        // FSoE - Communication Parameter
                        uint index = 0;

                        // This pass needs only the index to classify an entry. The subindex is
                        // read only for connection parameters, where it is mandatory.
                        GetIndex(pdoEntry.Index.Value, out index);

                        // FSoE SSP Parameter only must include WatchdogTime, AcycleTime and SafeInDataTyp...
                        if (IsConnectionParameter(index))
                        {
                            uint subindex = 0;
                            _exFactory.Assert(pdoEntry.SubIndex != null, ErrorID.ESIXmlError, ErrorDetail.MissingSubIndex);
                            GetIndex(pdoEntry.SubIndex, out subindex);

                            // Each of these must be 16 bits and sit at a fixed position counted
                            // over connection parameter entries: subindex 7 at 0, subindex 4 at
                            // 16, subindex 8 at 32. Any other subindex of a connection parameter
                            // adds to uiRollbackOffset.
                            switch (subindex)
                            {
                                case 0x4: // WatchdogTime
                                    _exFactory.Assert(pdoEntry.BitLen == BITS16 && uiOffset == BITS16, ErrorID.ESIXmlError, ErrorDetail.InvalidConnectionParamLength);
                                    nWdTimeParamFound = true;
                                    break;
                                case 0x7: // SafeInDataTyp
                                    _exFactory.Assert(pdoEntry.BitLen == BITS16 && uiOffset == 0, ErrorID.ESIXmlError, ErrorDetail.InvalidConnectionParamLength);
                                    nSafeInDataTypParamFound = true;
                                    break;
                                case 0x8: // SafeOutDataTyp
                                    _exFactory.Assert(pdoEntry.BitLen == BITS16 && uiOffset == BITS32, ErrorID.ESIXmlError, ErrorDetail.InvalidConnectionParamLength);
                                    nFailsafeDataParamFound = true;
                                    break;
                                default:
                                    uiRollbackOffset += (uint)pdoEntry.BitLen;
                                    break;
                            }

                            _exFactory.Assert(pdoEntry.BitLen >= 0, ErrorID.ESIXmlError, ErrorDetail.InvalidConnectionParamLength);
                            // uiOffset also advances for other subindexes. So a 16-bit subindex 1
                            // placed first moves subindex 7 to position 16, which fails its
                            // position check.
                            uiOffset += (uint)pdoEntry.BitLen;

                        } // Connection Parameter
                        else
                        {
                            // Other entries, index-0 padding included, are type-checked when they
                            // have a type and always add their length to uiRollbackOffset.
                            if (pdoEntry.DataType != null && pdoEntry.DataType.Value != null)
                            {
                                CheckDataType(pdoEntry.DataType.Value, pdoEntry.BitLen);
                            }
                            else
                            {
                                TestHelper.DoNothingButRespectCodingRules();
                            }

                            _exFactory.Assert(pdoEntry.BitLen >= 0, ErrorID.ESIXmlError, ErrorDetail.InvalidEntryLength);
                            uiRollbackOffset += (uint)pdoEntry.BitLen;
                        }
                    } // PdoType - PdoTypeEntry

                    // This also fails for a non-SRA PDO that has no connection parameter entries
                    // at all.
                    _exFactory.Assert(nWdTimeParamFound && nSafeInDataTypParamFound && nFailsafeDataParamFound, ErrorID.ESIXmlError, ErrorDetail.MissingConnectionParameter);
                }
            } // DataType - PdoTypeEntry

            // Second pass over the same PDOs in the same order; ids and bit offsets follow entry
            // order.
            foreach (PdoType pdo in safetyParaMapping)
            {
                if (pdo.SRA_ParameterSpecified && pdo.SRA_Parameter == true)
                {
                    _exFactory.Assert(bSraInfoIsPresent, ErrorID.Undefined, ErrorDetail.None);
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                    foreach (PdoTypeEntry pdoEntry in pdo.Entry)
                    {
                        // Vendor Specific Parameter only
                        uint index = 0;
                        uint subindex = 0;
                        GetIndex(pdoEntry.Index.Value, out index);
                        // Entries without a subindex use subindex 0 for the profile lookup and the
                        // connection parameter rules.
                        if (pdoEntry.SubIndex != null)
                        {
                            GetIndex(pdoEntry.SubIndex, out subindex);
                        }
                        else
                        {
                            subindex = 0;
                        }

                        // new protocol telegram layout has been introduced including SafeData, Telegram-Type, Command-Byte, processdata, crc and safepara; Therefore ESI and SDD need sometimes to contain "dummy" data, which is added by the SDD-Generator.
                        // So dummy data (index not given) should not be processed by the generator.
                        if (index == 0)
                        {
                            // Index-0 padding still takes blob space. It moves uiBitOffset on
                            // without producing a parameter or using an id.
                            _exFactory.Assert(pdoEntry.BitLen >= 0, ErrorID.ESIXmlError, ErrorDetail.InvalidEntryLength);
                            uiBitOffset += (uint)pdoEntry.BitLen;
                            continue;
                        }

                        params_facetTypeParam param = new params_facetTypeParam();
                        param.default_value = String.Empty;

                        // hide parameters not in set parameters range, e.g. which can NOT be changed by an enduser
                        // visible ranges: 0x2000 - 0xdfff, 0xe800 - 0xe8ff and connection parameters
                        if ((index >= 0x2000 && index <= 0xdfff) || (index >= 0xe800 && index <= 0xe8ff) || IsConnectionParameter(index))
                        {
                            param.hide = false;
                        }
                        else
                        {
                            param.hide = true;
                        }

                        // Ids go only to entries that become parameters, in mapping order.
                        param.id = uiId;
                        uiId++;

                        // Unlike in the first pass, a data type is required here, and it must
                        // match the entry length.
                        _exFactory.Assert(pdoEntry.DataType != null && pdoEntry.DataType.Value != null, ErrorID.ESIXmlError, ErrorDetail.MissingDataType);
                        CheckDataType(pdoEntry.DataType.Value, pdoEntry.BitLen);
                        _exFactory.Assert(pdoEntry.BitLen >= 0, ErrorID.ESIXmlError, ErrorDetail.InvalidEntryLength);
                        param.bit_length = (uint)pdoEntry.BitLen;
                        // The parameter starts at the current running offset, which then grows by
                        // its length.
                        param.bit_offset = uiBitOffset;

                        if (pdoEntry.Name != null && pdoEntry.Name.Length > 0)
                        {
                            param.name = pdoEntry.Name[0].Value;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        if (!string.IsNullOrEmpty(pdoEntry.Comment))
                        {
                            param.description = pdoEntry.Comment;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        uiBitOffset += (uint)pdoEntry.BitLen;
                        // int_32 is the starting type; a profile enum or the bool rule below can
                        // change it to enum.
                        param.type = params_facetTypeParamType.int_32;

                        // Each dictionary object whose index equals this entry's index may supply
                        // an enum list, a min/max range and a default for the entry's subindex.
                        if (profile != null && profile.Item != null)
                        {
                            DictionaryType objectList = profile.Item;
                            foreach (ObjectType objectItem in objectList.Objects)
                            {
                                uint uiIndex = 0;
                                GetIndex(objectItem.Index.Value, out uiIndex);

                                if (uiIndex == index)
                                {
                                    DataTypeType dataTypeFound;
                                    SubItemType subItemTypeFound;
                                    // Returns true only when the object's type resolves to a "DT"
                                    // type holding enum entries, either directly or through the
                                    // subitem for this subindex. subItemTypeFound may be set even
                                    // when it returns false, and it is used below in that case
                                    // too.
                                    if (GetDataType(objectItem.Type, subindex, objectList.DataTypes, out dataTypeFound, out subItemTypeFound))
                                    {
                                        // ProfileEnum
                                        List<params_facetTypeParamEnum_value> listEnums = new List<params_facetTypeParamEnum_value>();

                                        // Each item of the found type must be an EnumInfoType with
                                        // at least one text, and the first text becomes the enum
                                        // name. An enum type without items fails with EmptyEnum.
                                        foreach (object item in dataTypeFound.Items)
                                        {
                                            _exFactory.Assert(item is EnumInfoType, ErrorID.ESIXmlError, ErrorDetail.UnexpectedDataType);
                                            EnumInfoType infoObject = item as EnumInfoType;
                                            params_facetTypeParamEnum_value objEnum = new params_facetTypeParamEnum_value();
                                            objEnum.value = infoObject.Enum;
                                            _exFactory.Assert(infoObject.Text.Length > 0, ErrorID.ESIXmlError, ErrorDetail.InvalidEnumInfo);
                                            objEnum.name = infoObject.Text[0].Value;

                                            listEnums.Add(objEnum);
                                        }

                                        // else datatype does not contain enums
                                        _exFactory.Assert(listEnums.Count > 0, ErrorID.ESIXmlError, ErrorDetail.EmptyEnum);

                                        param.type = params_facetTypeParamType.@enum;
                                        param.Items = listEnums.ToArray();
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }

                                    // These are reset for each matching object. Each field may be
                                    // read once, so giving a default both as Data and as Value
                                    // fails InvalidSubItemInfo.
                                    long lDefaultValue = 0;
                                    long lMinValue = 0;
                                    long lMaxValue = 0;
                                    bool bMinSpecified = false;
                                    bool bMaxSpecified = false;
                                    bool bDefaultSpecified = false;

                                    if (objectItem.Info != null)
                                    {
                                        ObjectInfoTypeSubItem subItemFound = null;
                                        // With a subitem from the data type, the info subitem is
                                        // matched by name, and the last match is kept. Without
                                        // one, the info subitem is taken by position, using the
                                        // subindex as the array index.
                                        if (subItemTypeFound != null)
                                        {
                                            // search for name
                                            for (int i = 0; i < objectItem.Info.Items.Length; i++)
                                            {
                                                ObjectInfoTypeSubItem subItem = objectItem.Info.Items[i] as ObjectInfoTypeSubItem;
                                                if (subItem != null && subItem.Name == subItemTypeFound.Name)
                                                {
                                                    subItemFound = subItem;
                                                }
                                                else
                                                {
                                                    TestHelper.DoNothingButRespectCodingRules();
                                                }
                                            }
                                        }
                                        else if (objectItem.Info.Items.Length > subindex && objectItem.Info.Items[subindex] is ObjectInfoTypeSubItem)
                                        {
                                            // search for sub index
                                            subItemFound = objectItem.Info.Items[subindex] as ObjectInfoTypeSubItem;
                                        }
                                        else
                                        {
                                            // fallback
                                            TestHelper.DoNothingButRespectCodingRules();
                                        }

                                        // read min/max/default
                                        if (subItemFound != null)
                                        {
                                            // Each info item is handled by its element name. Any
                                            // name other than the six Default, Min and Max forms
                                            // fails with UnsupportedSubItemInfo.
                                            for (int i = 0; i < subItemFound.Info.Items.Length; i++)
                                            {
                                                bool bFound = true;
                                                switch (subItemFound.Info.ItemsElementName[i])
                                                {
                                                    case ItemsChoiceType1.DefaultData:
                                                        // Data forms are little-endian byte arrays of at
                                                        // most 4 bytes, OR-ed into a value that starts at 0.
                                                        // Example: {0x10, 0x27} gives 0x2710 = 10000, and
                                                        // four 0xFF bytes give 4294967295, not -1.
                                                        byte[] datDef = (byte[])subItemFound.Info.Items[i];
                                                        _exFactory.Assert(datDef.Length <= 4 && !bDefaultSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        for (int idx = 0; idx < datDef.Length; idx++)
                                                        {
                                                            lDefaultValue |= (long)datDef[idx] << (idx * BITS_IN_BYTE);
                                                        }
                                                        bDefaultSpecified = true;
                                                        break;
                                                    case ItemsChoiceType1.DefaultValue:
                                                        _exFactory.Assert(!bDefaultSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        // Value forms are text read by GetHexValueLong, so
                                                        // "#x64" and "100" both give 100; text that cannot
                                                        // be parsed fails the assertion.
                                                        _exFactory.Assert(GetHexValueLong(subItemFound.Info.Items[i].ToString(), out lDefaultValue), ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        bDefaultSpecified = true;
                                                        break;
                                                    case ItemsChoiceType1.MaxData:
                                                        byte[] datMax = (byte[])subItemFound.Info.Items[i];
                                                        _exFactory.Assert(datMax.Length <= 4 && !bMaxSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        for (int idx = 0; idx < datMax.Length; idx++)
                                                        {
                                                            lMaxValue |= (long)datMax[idx] << (idx * BITS_IN_BYTE);
                                                        }
                                                        bMaxSpecified = true;
                                                        break;
                                                    case ItemsChoiceType1.MaxValue:
                                                        _exFactory.Assert(!bMaxSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        _exFactory.Assert(GetHexValueLong(subItemFound.Info.Items[i].ToString(), out lMaxValue), ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        bMaxSpecified = true;
                                                        break;
                                                    case ItemsChoiceType1.MinData:
                                                        byte[] datMin = (byte[])subItemFound.Info.Items[i];
                                                        _exFactory.Assert(datMin.Length <= 4 && !bMinSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        for (int idx = 0; idx < datMin.Length; idx++)
                                                        {
                                                            lMinValue |= (long)datMin[idx] << (idx * BITS_IN_BYTE);
                                                        }
                                                        bMinSpecified = true;
                                                        break;
                                                    case ItemsChoiceType1.MinValue:
                                                        _exFactory.Assert(!bMinSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        _exFactory.Assert(GetHexValueLong(subItemFound.Info.Items[i].ToString(), out lMinValue), ErrorID.ESIXmlError, ErrorDetail.InvalidSubItemInfo);
                                                        bMinSpecified = true;
                                                        break;
                                                    default:
                                                        bFound = false;
                                                        break;
                                                }
                                                _exFactory.Assert(bFound, ErrorID.ESIXmlError, ErrorDetail.UnsupportedSubItemInfo);
                                            } //for
                                        }
                                        else
                                        {
                                            TestHelper.DoNothingButRespectCodingRules();
                                        }
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }

                                    // copy read values to params list
                                    _exFactory.Assert(bMaxSpecified == bMinSpecified, ErrorID.ESIXmlError, ErrorDetail.InvalidMinMax);
                                    // Min and max must come as a pair. A range is stored in Items
                                    // and replaces an enum list found above for the same
                                    // parameter.
                                    if (bMinSpecified && bMaxSpecified)
                                    {
                                        params_facetTypeParamRange range = new params_facetTypeParamRange();
                                        range.lower = lMinValue;
                                        range.upper = lMaxValue;

                                        param.Items = new object[] { range };
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }

                                    // copy default
                                    if (bDefaultSpecified)
                                    {
                                        // The default is kept as decimal text and parsed back when
                                        // the blob is filled.
                                        param.default_value = lDefaultValue.ToString();
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }
                                }
                                else
                                {
                                    TestHelper.DoNothingButRespectCodingRules();
                                }
                            } // objectsitem - objectList.Objects
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        // Special handling for bool syntax
                        if (param.Items == null && pdoEntry.DataType != null && pdoEntry.DataType.Value != null && pdoEntry.DataType.Value.ToLowerInvariant() == DATATYPEBOOL && pdoEntry.BitLen == 1)
                        {
                            params_facetTypeParamEnum_value one = new params_facetTypeParamEnum_value();
                            one.value = 1;
                            one.name = "Active";

                            params_facetTypeParamEnum_value zero = new params_facetTypeParamEnum_value();
                            zero.value = 0;
                            zero.name = "Not active";

                            param.type = params_facetTypeParamType.@enum;
                            param.Items = new object[] { zero, one };
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        // overwrite default-value and unit, if parameter is a communication parameter
                        if (IsConnectionParameter(index))
                        {
                            switch (subindex)
                            {
                                case 0x4:
                                    // Subindex 4 gets 100 only when no profile default was read,
                                    // and it always gets the unit ms.
                                    if (String.IsNullOrEmpty(param.default_value)) // not found in file
                                    {
                                        param.default_value = (100).ToString();
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }

                                    param.unit = "ms";
                                    break;
                                case 0x7:
                                    // Subindex 7 is hidden, although connection parameters are
                                    // otherwise shown, and gets 2 when no profile default exists.
                                    param.hide = true;
                                    if (String.IsNullOrEmpty(param.default_value)) // not found in file
                                    {
                                        param.default_value = (2).ToString();
                                    }
                                    else
                                    {
                                        TestHelper.DoNothingButRespectCodingRules();
                                    }
                                    break;
                                case 0x8:
                                    param.hide = true;
                                    // Subindex 8 always gets a computed default: uiRollbackOffset
                                    // rounded up to bytes, e.g. 40 bits give 5 and 41 give 6. This
                                    // replaces any profile default.
                                    param.default_value = ((uiRollbackOffset + BITS7) / BITS_IN_BYTE).ToString();
                                    break;
                                default:
                                    TestHelper.DoNothingButRespectCodingRules();
                                    break;
                            }
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        listParams.Add(param);

                    } // PdoType - PdoTypeEntry
                }
            } // DataType - PdoTypeEntry

            // create Param Blob
            byte[] byData = new byte[(uiBitOffset + BITS7) / BITS_IN_BYTE];

            // fill Param Data
            foreach (params_facetTypeParam param in listParams)
            {
                // The blob is sized to hold every offset handed out, padding included, rounded up
                // to bytes: 32 fixed bits plus 41 mapped bits give 73 bits and 10 bytes. Only
                // parameters with a non-empty default write into it; all other bits stay zero.
                if (!string.IsNullOrEmpty(param.default_value))
                {
                    long value;
                    // Defaults are decimal text, so any default that is not an integer fails
                    // InvalidDefaultValue. BitConverter gives the 8 bytes of the value in the
                    // machine's byte order, which is little-endian on common platforms.
                    _exFactory.Assert(Int64.TryParse(param.default_value, out value), ErrorID.ESIXmlError, ErrorDetail.InvalidDefaultValue);
                    byte[] temp = BitConverter.GetBytes(value);

                    // Copies the value bit by bit, least significant bit first, to the parameter's
                    // position. Example: connection ID 1 at offset 0 sets bit 0 of byData[0], and
                    // address 1 at offset 16 sets bit 0 of byData[2]. A negative value copies its
                    // two's complement bits. Bits past the 64 value bits or past the end of the
                    // blob are dropped.
                    for (uint bit = param.bit_offset; bit < param.bit_offset + param.bit_length; bit++)
                    {
                        // temp bit position [0 ... 31]
                        uint tempbyte = (bit - param.bit_offset) / BITS_IN_BYTE;
                        uint tempbit = (bit - param.bit_offset) % BITS_IN_BYTE;
                        byte tempbitvalue = (byte)(1 << (int)tempbit);

                        // data bit position [0 ... DataSize] 
                        uint databit = bit % BITS_IN_BYTE;
                        uint databyte = bit / BITS_IN_BYTE;
                        byte maskToCopy = (byte)(1 << (int)databit);
                        if (databyte < byData.Length && temp.Length > tempbyte && (temp[tempbyte] & tempbitvalue) != 0)
                        {
                            byData[databyte] |= maskToCopy;
                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }
                    }
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                }
            }

            SafetyCrcCalculator crcCalculator = new SafetyCrcCalculator();
            uint uiCrc = crcCalculator.CalculateEther32Crc(0, byData);

            // The output is the data bytes followed by the 4 CRC bytes in BitConverter order, e.g.
            // 10 data bytes give 14.
            byParamData = new byte[byData.Length + (BITS32 / BITS_IN_BYTE)];
            byData.CopyTo(byParamData, 0);
            byte[] crcBytes = BitConverter.GetBytes(uiCrc);
            crcBytes.CopyTo(byParamData, byData.Length);

            params_facetTypeParam param4SDDGenerator = new params_facetTypeParam();
            param4SDDGenerator.bit_length = (uint)(byParamData.Length * BITS_IN_BYTE);
            param4SDDGenerator.bit_offset = 0;
            param4SDDGenerator.hide = true;
            param4SDDGenerator.type = params_facetTypeParamType.blob;
            // The whole blob, CRC included, is stored as comma-separated decimal bytes in a hidden
            // parameter at the head of the list.
            param4SDDGenerator.default_value = ArrayToString(byParamData);

            // It is inserted after the fill loop, so its text default is never parsed as a number.
            listParams.Insert(0, param4SDDGenerator);

            // Places the CRC right after the data and describes how it is computed. The polynomial
            // 0x04C11DB7 with reflected input and output, start value 0xFFFFFFFF and final XOR
            // 0xFFFFFFFF are the parameters of the common CRC-32.
            params_facetTypeCrc_info crcInfo = new params_facetTypeCrc_info();
            crcInfo.bit_offset = (uint)(byData.Length * BITS_IN_BYTE);
            crcInfo.bit_length = BITS32;
            crcInfo.null_substitute = 1;
            crcInfo.start_value = 0xffffffff;
            crcInfo.polynom = 0x04c11db7;
            crcInfo.modification = params_facetTypeCrc_infoModification.reflect_both;
            crcInfo.xor_mask = 0xffffffff;

            params_facetTypeCrc_infoBlob_section crcInfoBlob = new params_facetTypeCrc_infoBlob_section();
            crcInfoBlob.bit_offset = 0;
            crcInfoBlob.bit_length = (uint)(byData.Length * BITS_IN_BYTE);

            // One blob section: the CRC covers the data bytes from bit 0 up to the CRC itself.
            crcInfo.blob_section = new params_facetTypeCrc_infoBlob_section[] { crcInfoBlob };

            parametrization.crc_info = crcInfo;
            // Size in bytes, including the 4 CRC bytes.
            parametrization.blob_size = (uint)byParamData.Length;

            // The text parameters are appended only after the blob has been filled, so their text
            // defaults never reach the numeric parsing. Their ids continue from the mapped
            // entries.
            if (bSraInfoIsPresent)
            {
                params_facetTypeParam paramSRA = CreateImplicitParam(uiId, "SRA Parameter Info", "");
                paramSRA.description = "SRA parameters have to be configured with a separate tool!";
                uiId++;
                listParams.Add(paramSRA);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            params_facetTypeParam paramDeviceInfo = CreateImplicitParam(uiId, "Device Info", deviceInfo);
            uiId++;
            listParams.Add(paramDeviceInfo);

            params_facetTypeParam paramCreatorInfo = CreateImplicitParam(uiId, "Creator Info", creatorInfo);
            uiId++;
            listParams.Add(paramCreatorInfo);

            parametrization.param_list = listParams.ToArray();

            return parametrization;
        }

        /// <summary>
        /// Creates a visible, read-only text parameter of zero length. It carries information only
        /// and takes no blob bits.
        /// </summary>
        private params_facetTypeParam CreateImplicitParam(uint id, string name, string infoTxt)
        {
            return new params_facetTypeParam()
            {
                id = id,
                type = params_facetTypeParamType.text,
                bit_offset = 0,
                bit_length = 0,
                name = name,
                description = string.Empty,
                hide = false,
                read_only = true,
                default_value = infoTxt
            };
        }

        /// <summary>
        /// Example: 0xE921 &amp; 0xFFFFFF0F = 0xE901, so it matches. 0xE902 keeps its low nibble 2
        /// and does not match. 0x1E901 keeps its upper bits and does not match either.
        /// </summary>
        private bool IsConnectionParameter(uint index)
        {
            // 0x9001, 0xe901-0xe9f1 (low nibble 1)
            if (index == 0x9001)
            {
                return true;
            }
            if ((index & 0xFFFFFF0F) == 0xE901)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks that a data type name, compared case-insensitively, has the bit length its name
        /// implies. Unknown names fail with UnknownDataType, and negative lengths fail with
        /// DataTypeLengthMismatch. Example: "UDINT" with 16 bits becomes "udint", needs 32, and
        /// fails the length check.
        /// </summary>
        private void CheckDataType(string stDataType, Int32 iBitLength)
        {
            bool bFound = true;
            _exFactory.Assert(iBitLength >= 0, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
            stDataType = stDataType.ToLowerInvariant();
            switch (stDataType)
            {
                case DATATYPEBOOL:
                case "bit":
                case "bit1":
                    _exFactory.Assert(iBitLength == 1, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit2":
                    _exFactory.Assert(iBitLength == 2, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit3":
                    _exFactory.Assert(iBitLength == 3, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit4":
                    _exFactory.Assert(iBitLength == 4, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit5":
                    _exFactory.Assert(iBitLength == 5, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit6":
                    _exFactory.Assert(iBitLength == 6, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "bit7":
                    _exFactory.Assert(iBitLength == 7, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "usint":
                case "bit8":
                case "bitarr8":
                case "sint":
                    _exFactory.Assert(iBitLength == BITS_IN_BYTE, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "int":
                case "bitarr16":
                case "uint":
                    _exFactory.Assert(iBitLength == BITS16, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "int24":
                case "uint24":
                    _exFactory.Assert(iBitLength == 24, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "dint":
                case "bitarr32":
                case "udint":
                case "real":
                    _exFactory.Assert(iBitLength == BITS32, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "int40":
                case "uint40":
                    _exFactory.Assert(iBitLength == 40, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "int48":
                case "uint48":
                    _exFactory.Assert(iBitLength == 48, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "int56":
                case "uint56":
                    _exFactory.Assert(iBitLength == 56, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                case "lint":
                case "ulint":
                case "lreal":
                    _exFactory.Assert(iBitLength == 64, ErrorID.ESIXmlError, ErrorDetail.DataTypeLengthMismatch);
                    break;
                default:
                    bFound = false;
                    break;
            }
            _exFactory.Assert(bFound, ErrorID.ESIXmlError, ErrorDetail.UnknownDataType);
        }

        /// <summary>
        /// Reads a decimal or "#x"-prefixed hex index: "#x6000" gives 24576, "#X1A" gives 26 and
        /// "16" gives 16. Returns whether parsing succeeded; on failure TryParse leaves uiIndex at
        /// 0.
        /// </summary>
        private bool GetIndex(string stIndex, out uint uiIndex)
        {
            stIndex = stIndex.ToLowerInvariant();

            if (stIndex.StartsWith(PREFIX_HEXNUMBER))
            {
                return UInt32.TryParse(stIndex.Substring(PREFIX_HEXNUMBER.Length), System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out uiIndex);
            }
            else
            {
                return UInt32.TryParse(stIndex, out uiIndex);
            }
        }

        /// <summary>
        /// Same prefix rules for signed 64-bit values. Hex digits are read as a two's complement
        /// bit pattern, so "#xFFFFFFFF" gives 4294967295 while sixteen F digits give -1.
        /// </summary>
        internal static bool GetHexValueLong(string stValue, out long lValue)
        {
            stValue = stValue.ToLowerInvariant();
            if (stValue.StartsWith(PREFIX_HEXNUMBER))
            {
                return Int64.TryParse(stValue.Substring(PREFIX_HEXNUMBER.Length), System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out lValue);
            }
            else
            {
                return Int64.TryParse(stValue, out lValue);
            }
        }

        /// <summary>
        /// For values above long.MaxValue, eg. 0xFFFFFFFFFFFFFFFF
        /// </summary>
        internal static bool GetHexValueULong(string stValue, out ulong ulValue)
        {
            // Same prefix rules as GetHexValueLong but unsigned, so sixteen F digits give
            // 18446744073709551615.
            stValue = stValue.ToLowerInvariant();
            if (stValue.StartsWith(PREFIX_HEXNUMBER))
            {
                return UInt64.TryParse(stValue.Substring(PREFIX_HEXNUMBER.Length), System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out ulValue);
            }
            else
            {
                return UInt64.TryParse(stValue, out ulValue);
            }
        }

        /// <summary>
        /// Resolves a type name to a "DT" data type that holds enum entries. Names not starting
        /// with "dt" (in any case), such as base types, return false at once. For each type whose
        /// name matches exactly (case-sensitive), items are scanned in order. An enum item returns
        /// that type. A subitem whose SubIdx equals uiSubIndex, with an empty SubIdx counting as 0,
        /// is recorded, and its own type is resolved recursively with the same subindex. If a
        /// matching type has neither, the result is false; if no name matches at all, the call
        /// fails with DataTypeNotFound.
        /// </summary>
        private bool GetDataType(string stTypeToSearch, uint uiSubIndex, DataTypeType[] datatypes, out DataTypeType dataTypeFound, out SubItemType subItemTypeFound)
        {
            dataTypeFound = null;
            subItemTypeFound = null;

            if (stTypeToSearch.ToLowerInvariant().StartsWith("dt"))
            {
                bool bFound = false; // for catching invalid file content
                _exFactory.Assert(datatypes != null, ErrorID.ESIXmlError, ErrorDetail.MissingDataTypesElement);
                foreach (DataTypeType type in datatypes)
                {
                    if (type.Name == stTypeToSearch)
                    {
                        bFound = true;
                        foreach (object item in type.Items)
                        {
                            if (item is EnumInfoType)
                            {
                                dataTypeFound = type;
                                return true;
                            }
                            else if (item is SubItemType)
                            {
                                SubItemType subItem = item as SubItemType;
                                uint uiSubItemIndex = 0;
                                if (!string.IsNullOrEmpty(subItem.SubIdx))
                                {
                                    GetIndex(subItem.SubIdx, out uiSubItemIndex);
                                }
                                else
                                {
                                    TestHelper.DoNothingButRespectCodingRules();
                                }

                                if (uiSubIndex == uiSubItemIndex)
                                {
                                    subItemTypeFound = subItem;
                                    SubItemType subitem;
                                    // The nested call reports its subitem into a throwaway
                                    // variable. The caller therefore gets this level's subitem,
                                    // while dataTypeFound comes from the nested type.
                                    return GetDataType(subItem.Type, uiSubIndex, datatypes, out dataTypeFound, out subitem);
                                }
                                else
                                {
                                    TestHelper.DoNothingButRespectCodingRules();
                                }
                            }
                            else
                            {
                                TestHelper.DoNothingButRespectCodingRules();
                            }
                        }
                    }
                    else
                    {
                        TestHelper.DoNothingButRespectCodingRules();
                    }
                }
                _exFactory.Assert(bFound, ErrorID.ESIXmlError, ErrorDetail.DataTypeNotFound);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            return false;
        }

        /// <summary>
        /// Joins the bytes as unsigned decimal numbers separated by commas with no spaces, e.g. {1,
        /// 0, 255} gives "1,0,255"; an empty array gives an empty string.
        /// </summary>
        private static string ArrayToString(byte[] data)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                builder.Append(data[i]);
                if (i < data.Length - 1)
                {
                    builder.Append(",");
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                }
            }

            return builder.ToString();
        }
    }
}
