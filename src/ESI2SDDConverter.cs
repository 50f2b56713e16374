/*
 * Converts one safety module from an ESI XML file into an SDD file plus a companion file that
 * holds the SDD's CRC. GenerateDevice checks the arguments and reads the whole ESI file into
 * memory. It scans the raw bytes for each <Module ...>...</Module> span, parses each span, keeps
 * the one whose ident matches, and checks the module's Crc32 attribute against a CRC over that
 * span. It then builds the SDD XML twice through CreateSafeXmlData, requires both builds to give
 * the same CRC, and only then lets CreateFiles write the first build. Errors are raised through
 * the ExceptionFactory held in _exFactory, and any exception inside the conversion deletes both
 * output files before it propagates.
 */
using System.Linq;
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security;
using System.Reflection;

using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceEditorEthercat.ExternalConverter;

using PELTELOR.ElreVia.SafetyESIConverter.SK1;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule;

using PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums;

/*---------------------------------------------------------------------*
 *---------------------------------------------------------------------*
 * Note: 
 * ESI2SDDConverter will be loaded as Add-NewPlugin, so we have to do 
 * API forms even if there is a code analysis warning for this.
 *---------------------------------------------------------------------*
 *---------------------------------------------------------------------*/
namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    /// <summary>
    /// Plugin converter reached through IExternalConverter. Its only state between calls is
    /// _exFactory, which each GenerateDevice call replaces with one built from that call's
    /// arguments.
    /// </summary>
    [TypeGuid("{C018D36B-1AEF-4dd9-9236-036240A5DA4B}")]
    [ConditionalActivateMessages("AP.Safety")]
    public class ESI2SDDConverter : IExternalConverter
    {
        /// <summary>
        /// Sentinel meaning no '&lt;Module ' start has been seen yet, and that the CRC bounds are
        /// not set. -1 can never be a real array index.
        /// </summary>
        const int INITVALUE_VOID = -1;
        /// <summary>
        /// Appended to the SDD path to name the file that holds the 4-byte CRC of the SDD contents.
        /// DeleteSDD uses the same suffix, so both files are removed together.
        /// </summary>
        const string CRCSUFFIX = ".crc";

        /// <summary>
        /// Created at the start of each GenerateDevice call and handed to the module parser and to
        /// SDDBuilder, so every error they raise carries this call's file, device name and module
        /// ident.
        /// </summary>
        ExceptionFactory _exFactory;


        /// <summary>
        /// Default constructor of ESI2SDDConverter
        /// </summary>
        public ESI2SDDConverter()
        {
        }

        /// <summary>
        /// GenerateDevice generates a sdd-file from an ESI (V1.1) file describing a safe fieldbus module.
        /// </summary>
        /// <param name="stNativeDesc"></param>
        /// <param name="stDeviceName"></param>
        /// <param name="stSDDFile"></param>
        /// <param name="stModuleIdent"></param>
        /// <param name="byParamData"></param>
        /// <exception cref="ESI2SDDAppException">If conversion error occur</exception>
        /// <exception cref="ESI2SDDArgException">If argument error occur</exception>
        public void GenerateDevice(string stNativeDesc, string stDeviceName, string stSDDFile, string stModuleIdent, out byte[] byParamData)
        {
            // Built first because the argument checks below throw through it. Its constructor
            // already rejects null for the description file, device name and module ident, so only
            // empty or malformed values reach these checks.
            _exFactory = new ExceptionFactory(stNativeDesc, stDeviceName, stModuleIdent);

            // These checks sit outside the try block, so an argument error never deletes an
            // existing file at stSDDFile.
            if (!CheckValidFileName(stNativeDesc))
            {
                throw CreateArgEx("stNativeDesc");
            }
            if (string.IsNullOrEmpty(stDeviceName))
            {
                throw CreateArgEx("stDeviceName");
            }
            if (!CheckValidFileName(stSDDFile))
            {
                throw CreateArgEx("stSDDFile");
            }
            if (string.IsNullOrEmpty(stModuleIdent))
            {
                throw CreateArgEx("stModuleIdent");
            }

            try
            {
                // load the XML file with UTF-8 encoding into a byte array
                FileStream fsSource = new FileStream(stNativeDesc, FileMode.Open, FileAccess.Read);
                // The file is read into one buffer because the module span is found and
                // checksummed by raw byte offsets, not through the XML reader.
                byte[] byNativeDataSource = new byte[fsSource.Length];
                fsSource.Read(byNativeDataSource, 0, (int)fsSource.Length);
                fsSource.Close();

                // init data
                EtherCATInfoDescriptionsModule safetyModuleINFO = null;


                // get the modul to overtake
                // search for XML informations, these informations are: 
                //      <Module xxx> ... </Module>
                // save the begin and end position in the XML file
                MemoryStream memStmSource = new MemoryStream(byNativeDataSource, false);
                XmlTextReader xmlTextReader = new XmlTextReader(memStmSource);
                // With no resolver, external resources such as DTDs or external entities are not
                // fetched while reading.
                xmlTextReader.XmlResolver = null;
                // One Read is done before Encoding is used, so the encoding comes from the start
                // of the document. The tag markers are then turned into bytes in that same
                // encoding so they can be compared with the raw buffer.
                xmlTextReader.Read();
                byte[] byModuleStart = xmlTextReader.Encoding.GetBytes("<Module ");
                byte[] byModuleEnd = xmlTextReader.Encoding.GetBytes("</Module>");
                // INITVALUE_VOID has the meaning as no xml module description informations found
                // Default PDO should start with '<Module '
                int iModulPosStart = INITVALUE_VOID;
                // Bounds of the matched module's bytes for the CRC. They stay -1 unless a module
                // matches, and the assert after the loop stops processing in that case.
                int iCRCPosStart = INITVALUE_VOID;
                int iCRCPosStop = INITVALUE_VOID;
                // The first '<Module ' marks a start, and the next '</Module>' after it closes
                // that span. The span is parsed and tested, then the start is reset so the scan
                // looks for the next module. When several modules match, the last one wins,
                // because each match overwrites the result and the bounds.
                for (int i = 0; i < byNativeDataSource.Length; i++)
                {
                    // stop on first occurence of something starting with '<Module >'
                    if (iModulPosStart == INITVALUE_VOID && IsMatch(byNativeDataSource, i, byModuleStart))
                    {
                        iModulPosStart = i;
                        // continue keeps a start position from also being tested as an end in the
                        // same iteration.
                        continue;
                    }

                    // stop on first occurence of something ending with '</Module>   '
                    if (iModulPosStart != INITVALUE_VOID && IsMatch(byNativeDataSource, i, byModuleEnd))
                    {
                        // we found the end of a module description
                        // we will create an new MemoryStream till this position
                        MemoryStream memStmModule = new MemoryStream(byNativeDataSource, iModulPosStart, i + byModuleEnd.Length - iModulPosStart);

                        // first create a reader on the module description
                        XmlTextReader xmlTextReaderSafetyModule = new XmlTextReader(new StreamReader(memStmModule, xmlTextReader.Encoding));
                        xmlTextReaderSafetyModule.XmlResolver = null;
                        // next convert to xmldocument
                        XmlDocument xmlDoc = new XmlDocument();
                        // Loads only the span as its own document. For example, '<Module ' at byte
                        // 100 and '</Module>' at byte 500 give 500 + 9 - 100 = 409 bytes, bytes
                        // 100 to 508, covering the element through its closing tag. A malformed
                        // span makes Load throw, which ends the conversion even when that module
                        // is not the requested one.
                        xmlDoc.Load(xmlTextReaderSafetyModule);

                        EtherCATInfoDescriptionsModule safetyModuleTMP = new EtherCATInfoDescriptionsModule(xmlDoc, _exFactory);
                        // ModuleIdent reads the ModuleIdent attribute of Type inside the
                        // module. The test is case-sensitive and exact, and it runs after the
                        // attribute has been trimmed.
                        if (safetyModuleTMP != null && safetyModuleTMP.Type != null && safetyModuleTMP.Type.ModuleIdent == stModuleIdent)
                        {
                            // search for the first occurance of a '>' and read over it!
                            while (byNativeDataSource[iModulPosStart] != '>')
                            {
                                // Walks from the '<' of the start tag to its closing '>', so the
                                // checksum starts just after the start tag. Continuing the
                                // example, a '>' at byte 130 gives iCRCPosStart 131.
                                iModulPosStart++;
                                // If no '>' is found before the end of the buffer, this raises
                                // ESICrcError before the while condition can index past the array.
                                _exFactory.Assert(iModulPosStart < byNativeDataSource.Length, ErrorID.ESICrcError, ErrorDetail.None);
                            }

                            iCRCPosStart = iModulPosStart + 1;
                            // Last byte of '</Module>', 500 + 9 - 1 = 508 in the example, so the
                            // checksum range runs from just after the start tag through the end of
                            // the closing tag.
                            iCRCPosStop = i + byModuleEnd.Length - 1;

                            safetyModuleINFO = safetyModuleTMP;

                        }
                        else
                        {
                            TestHelper.DoNothingButRespectCodingRules();
                        }

                        // Reset after every closed span, matching or not, so the next '<Module '
                        // begins a new candidate.
                        iModulPosStart = INITVALUE_VOID;
                    }
                    else
                    {
                        TestHelper.DoNothingButRespectCodingRules();
                    }
                }

                // No module with the requested ident was found, so this raises ESIXmlError with
                // NoSafetyModule.
                _exFactory.Assert(safetyModuleINFO != null, ErrorID.ESIXmlError, ErrorDetail.NoSafetyModule);

                SafetyCrcCalculator safetyCRCEngine = new SafetyCrcCalculator();

                Crc32 crc32 = new Crc32();
                // CRC-32 over the matched module bytes from iCRCPosStart to iCRCPosStop, seeded
                // with zero. The module's Crc32 text must be read successfully by
                // SDDBuilder.GetHexValueULong and must equal this value; otherwise ESICrcError is
                // raised.
                UInt32 crc32calc = crc32.ComputeChecksum(byNativeDataSource, iCRCPosStart, iCRCPosStop, 0u);
                ulong ulcrc32xml = 0;
                _exFactory.Assert(SDDBuilder.GetHexValueULong(safetyModuleINFO.Crc32, out ulcrc32xml) && (ulcrc32xml == crc32calc), ErrorID.ESICrcError, ErrorDetail.None);

                //create sdd
                byte[] xmlData = CreateSafeXmlData(stNativeDesc, stDeviceName, stSDDFile, safetyModuleINFO, out byParamData);
                // CRC of the first build's serialized bytes. This is the value later stored in the
                // .crc file.
                UInt32 fileCRC = safetyCRCEngine.CalculateEther32Crc(0, xmlData);


                crc32 = new Crc32();
                // The module checksum is computed and compared again with a new Crc32 instance
                // after the first build, using the same bounds and the same failure.
                crc32calc = crc32.ComputeChecksum(byNativeDataSource, iCRCPosStart, iCRCPosStop, 0u);
                ulcrc32xml = 0;
                _exFactory.Assert(SDDBuilder.GetHexValueULong(safetyModuleINFO.Crc32, out ulcrc32xml) && (ulcrc32xml == crc32calc), ErrorID.ESICrcError, ErrorDetail.None);


                if (TestHelper.DataManipulationManager != null)
                {
                    // When TestHelper.DataManipulationManager is set, the device name for the
                    // second build comes from it instead of from the caller.
                    stDeviceName = (string)TestHelper.DataManipulationManager.ManipulateIncomingObject(stDeviceName, "ESIConverterDeviceName");
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                }

                // Second, independent build. byParamData is overwritten here, so the caller
                // receives the parameter data of this build while the file gets the first build's
                // bytes.
                byte[] xmlData2 = CreateSafeXmlData(stNativeDesc, stDeviceName, stSDDFile, safetyModuleINFO, out byParamData);
                UInt32 fileCRC2 = safetyCRCEngine.CalculateEther32Crc(0, xmlData2);

                // Both builds must serialize to the same CRC; otherwise XMLError is raised and
                // nothing is written.
                _exFactory.Assert(fileCRC == fileCRC2, ErrorID.XMLError, ErrorDetail.None);

                // Writes the first build and its CRC. This is reached only after every check above
                // has passed.
                CreateFiles(stSDDFile, xmlData, fileCRC);
            }
            catch (Exception exApp)
            {
                // make sure, that no partially created module description files are left.
                DeleteSDD(stSDDFile);

                // Rethrows the caught exception after cleanup. If DeleteSDD itself fails, its
                // FileDeleteError is thrown from inside this catch instead, and the original
                // exception is lost.
                throw exApp;
            }
        }


        /// <summary>
        /// Writes the SDD bytes first, then the CRC file. Any exception from either step becomes
        /// FileCreateError. A failure on the CRC file can leave the SDD file written, which
        /// GenerateDevice's catch block then removes.
        /// </summary>
        private void CreateFiles(string stSDDFile, byte[] xmlData, UInt32 fileCRC)
        {
            bool bModuleCreated = true;
            try
            {
                // FileMode.Create replaces any existing file at this path.
                using (FileStream fsGenDevice = new FileStream(stSDDFile, FileMode.Create, FileAccess.Write))
                {
                    fsGenDevice.Write(xmlData, 0, xmlData.Length);
                    fsGenDevice.Flush();
                    fsGenDevice.Close();
                }

                using (FileStream fsGenDeviceCrc = new FileStream(stSDDFile + ESI2SDDConverter.CRCSUFFIX, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter bwCrc = new BinaryWriter(fsGenDeviceCrc))
                    {
                        // BinaryWriter writes the UInt32 as 4 little-endian bytes, so the .crc
                        // file is exactly 4 bytes long.
                        bwCrc.Write(fileCRC);
                        bwCrc.Flush();
                        bwCrc.Close();
                    }
                }
            }
            catch
            {
                bModuleCreated = false;
            }
            // need to do it this way, due to the CodingRules
            _exFactory.Assert(bModuleCreated, ErrorID.FileCreateError, ErrorDetail.None);
        }

        /// <summary>
        /// Builds one SDD document. stCRCFilesource joins three parts with ', ': the ESI file name
        /// without its directory, the device name, and the module's Crc32 text. For example,
        /// C:\esi\a.xml, device D1 and Crc32 text X give 'a.xml, D1, X'. SDDBuilder receives this
        /// together with the creator info and the SDD file name without its directory, fills
        /// byParamData, and the resulting facet is serialized to bytes.
        /// </summary>
        internal byte[] CreateSafeXmlData(string stNativeDesc, string stDeviceName, string stSDDFile, EtherCATInfoDescriptionsModule safetymodule, out byte[] byParamData)
        {
            string stCRCFilesource = string.Format("{0}, {1}, {2}", Path.GetFileName(stNativeDesc), stDeviceName, safetymodule.Crc32);
            string stModuleInfo = GetCreatorInfo();

            SDDBuilder sddBuilder = new SDDBuilder(_exFactory);
            safety_device_facet safetyfacet = sddBuilder.CreateSafeXML(stDeviceName, Path.GetFileName(stSDDFile), stCRCFilesource, stModuleInfo, safetymodule, out byParamData);

            byte[] data = CreateXmlData(safetyfacet);

            return data;
        }

        /// <summary>
        /// Serializes the facet into memory with XmlSerializer and returns the whole buffer.
        /// GenerateDevice hashes and writes exactly these bytes, so any change to the serialization
        /// changes the stored CRC.
        /// </summary>
        internal byte[] CreateXmlData(safety_device_facet safetyfacet)
        {
            MemoryStream msSafetyFacet = new MemoryStream();
            XmlSerializer xmlSerialize = new XmlSerializer(typeof(safety_device_facet));
            xmlSerialize.Serialize(msSafetyFacet, safetyfacet);
            byte[] data = msSafetyFacet.ToArray();
            return data;
        }

        /// <summary>
        /// Returns this converter's assembly name, then ', V' and the assembly version. SDDBuilder
        /// receives this as the creator information.
        /// </summary>
        private string GetCreatorInfo()
        {
            // return infos about the creator
            Assembly assembly = Assembly.GetAssembly(this.GetType());
            AssemblyName assemblyname = assembly.GetName();

            string stModuleInfo = string.Format("{0}, V{1}", assemblyname.Name, assemblyname.Version);

            return stModuleInfo;
        }

        /// <summary>
        /// Removes the SDD file and its .crc companion. The finally block makes the .crc deletion
        /// run even when the first deletion throws. A failure in either deletion clears the flag,
        /// and the assert then raises FileDeleteError. A file that does not exist is not an error.
        /// </summary>
        private void DeleteSDD(string stSDDFile)
        {
            bool bModuleDeleted = true;
            try
            {
                if (File.Exists(stSDDFile))
                {
                    File.Delete(stSDDFile);
                }
                else
                {
                    TestHelper.DoNothingButRespectCodingRules();
                }
            }

            catch (Exception) // must catch all
            {
                bModuleDeleted = false;
            }
            finally
            {
                try
                {
                    if (File.Exists(stSDDFile + ESI2SDDConverter.CRCSUFFIX))
                    {
                        File.Delete(stSDDFile + ESI2SDDConverter.CRCSUFFIX);
                    }
                    else
                    {
                        TestHelper.DoNothingButRespectCodingRules();
                    }
                }
                catch(Exception) // must catch all
                {
                    bModuleDeleted = false;
                }
            }

            // need to do it this way, due to the CodingRules
            _exFactory.Assert(bModuleDeleted, ErrorID.FileDeleteError, ErrorDetail.None);
        }

        /// <summary>
        /// Returns false for null or empty names and for any path the FileInfo constructor rejects,
        /// such as one with invalid characters or one that is too long. It does not check that the
        /// file exists.
        /// </summary>
        private bool CheckValidFileName(string filename)
        {
            bool bResult;
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    new System.IO.FileInfo(filename);     //TooLongFileName         
                    bResult = true;
                }
                catch (Exception)     //IsNotOk
                {
                    bResult = false;
                }
            }
            else
            {
                return false;
            }

            return bResult;
        }

        /// <summary>
        /// CreateArgumenException, which shows all infos for this exception
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        internal ESI2SDDArgException CreateArgEx(string paramName)
        {
            return _exFactory.CreateArgEx(paramName);
        }

        /// <summary>
        /// Compares bySearch byte by byte with byData starting at iStartPosition. The length check
        /// first returns false when the pattern would run past the end, for example 9 search bytes
        /// from position 5 of a 10-byte buffer, so indexing never leaves the array.
        /// </summary>
        internal bool IsMatch(byte[] byData, int iStartPosition, byte[] bySearch)
        {
            if (bySearch.Length > byData.Length - iStartPosition)
            {
                return (false);
            }

            for (int iPosSearch = 0; iPosSearch < bySearch.Length; iPosSearch++)
            {
                if (byData[iStartPosition + iPosSearch] != bySearch[iPosSearch])
                {
                    return false;
                }
                TestHelper.DoNothingButRespectCodingRules();
            }

            return true;
        }
    }
}
