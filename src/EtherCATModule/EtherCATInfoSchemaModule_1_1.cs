/*
 * Wraps the root of a module document and its Descriptions/Devices/Device element. The root
 * wrapper reads its Crc32 attribute on each access. It builds the device wrapper on the first read
 * of Type and caches it afterwards. DeviceEntryType parses its optional Profile and the Entry
 * children of TxPdo and RxPdo in its constructor, so a malformed PDO entry fails on that first
 * Type read.
 */
using System.Xml;

using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule
{
    [ConditionalActivateMessages("AP.Safety")]
    internal class EtherCATInfoDescriptionsModule_1_1 : AbstractXMLType
    {
        private DeviceEntryType _device;
        
        public EtherCATInfoDescriptionsModule_1_1(XmlDocument xmldoc, ExceptionFactory exfactory)
            : base(xmldoc.DocumentElement, exfactory)
        {
        }

        /// <summary>
        /// When the Device path is missing, the assert throws before anything is cached, so every
        /// later read tries again and raises MissingXmlNode again.
        /// </summary>
        public DeviceEntryType Type
        {
            get
            {
                if (_device == null)
                {
                    _device = new DeviceEntryType(SelectSingleNode("Descriptions/Devices/Device"), Exfactory);
                }

                return this._device;
            }
        }

        public string Crc32
        {
            get
            {
                return GetAttribute("Crc32");
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class DeviceEntryType : AbstractXMLType
    {
        private ProfileType _profile;  // may exist, but never use

        private PdoType[] _inputPDO;
        private PdoType[] _outputPDO;

        public DeviceEntryType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            XmlNode assignProfile = SelectOptionalSingleNode("Profile");
            if (assignProfile != null)
            {
                // Parsed in the constructor, so errors in the profile still stop construction even
                // though no property exposes it.
                this._profile = new ProfileType(assignProfile, Exfactory);
            }
            else
            {
                this._profile = null;            
            }

            this._inputPDO = GetInputPdos();
            this._outputPDO = GetOutputPdos();
        }

        /// <summary>
        /// TxPdo entries become the input list, with each Entry child wrapped as a PdoType. The
        /// result is null when there is no TxPdo element and an empty array when it has no Entry
        /// children.
        /// </summary>
        private PdoType[] GetInputPdos()
        {
            PdoType[] pdotypes = null;

            XmlNode inputnode = SelectOptionalSingleNode("TxPdo");
            if (inputnode != null)
            {
                System.Collections.Generic.List<PdoType> pdolist = new System.Collections.Generic.List<PdoType>();
                XmlNodeList nodelist = inputnode.SelectNodes("Entry");
                foreach (XmlNode node in nodelist)
                {
                    pdolist.Add(new PdoType(node, Exfactory));
                }
                pdotypes = pdolist.ToArray();
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            return pdotypes;
        }

        /// <summary>
        /// Works like GetInputPdos, but reads RxPdo and fills the output list.
        /// </summary>
        private PdoType[] GetOutputPdos()
        {
            PdoType[] pdotypes = null;

            XmlNode outputnode = SelectOptionalSingleNode("RxPdo");
            if (outputnode != null)
            {
                System.Collections.Generic.List<PdoType> pdolist = new System.Collections.Generic.List<PdoType>();
                XmlNodeList nodelist = outputnode.SelectNodes("Entry");
                foreach (XmlNode node in nodelist)
                {
                    pdolist.Add(new PdoType(node, Exfactory));
                }
                pdotypes = pdolist.ToArray();
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            return pdotypes;
        }

        /// <summary>
        /// Reads the ModuleOrderIdent attribute, trimmed; a missing attribute raises
        /// MissingXmlAttribute.
        /// </summary>
        public string ModuleIdent
        {
            get
            {
                return GetAttribute("ModuleOrderIdent");
            }
        }

        /// <summary>
        /// The setter replaces the parsed list only; the underlying XML node is not changed.
        /// </summary>
        public PdoType[] TxPdo
        {
            get
            {
                return this._inputPDO;
            }
            set
            {
                this._inputPDO = value;
            }
        }

        public PdoType[] RxPdo
        {
            get
            {
                return this._outputPDO;
            }
            set
            {
                this._outputPDO = value;
            }
        }
    }
}
