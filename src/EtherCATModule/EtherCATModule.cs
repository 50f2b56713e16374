/*
 * Wraps the Module element of an EtherCAT XML description in typed, read-only objects. ModuleType
 * finds the first Module element in a loaded XmlDocument. Its constructor builds wrappers for the
 * Type child, every RxPdo, TxPdo and SafetyParaMapping child, and an optional Profile.
 * EtherCATInfoDescriptionsModule adds access to an optional Crc32 attribute on that same element.
 * The smaller wrappers read text or attributes through the AbstractXMLType helpers, and each child
 * receives the same ExceptionFactory.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule
{
    [ConditionalActivateMessages("AP.Safety")]
    class ObjectInfoTypeSubItem : AbstractXMLType
    {
        /// <summary>
        /// Built once in the constructor from the Info child, whereas Name is read from the XML on
        /// each access.
        /// </summary>
        private ObjectInfoType _info;
        
        public ObjectInfoTypeSubItem(XmlNode node, ExceptionFactory exfactory) : base(node, exfactory)
        {
            _info = new ObjectInfoType(SelectSingleNode("Info"), Exfactory);
        }

        public string Name
        {
            get
            {
                return GetMandatoryText("Name");
            }
        }

        public ObjectInfoType Info
        {
            get
            {
                return _info;
            }
        }

    }

    [ConditionalActivateMessages("AP.Safety")]
    class ModuleTypeType : AbstractXMLType
    {
        public ModuleTypeType(XmlNode node, ExceptionFactory exfactory) : base(node, exfactory)
        {
        }

        public string ModuleIdent
        {
            get
            {
                return GetAttribute("ModuleIdent");
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    class ModuleType : AbstractXMLType
    {
        private ModuleTypeType _type;
        private PdoType[] _rxPdos;
        private PdoType[] _txPdos;
        private PdoType[] _safetyParaMappings;
        private ProfileType _profile;

        /// <summary>
        /// A bare element name as XPath matches only direct children of the Module node, in
        /// document order. If nothing matches, the result is an empty array, not null.
        /// </summary>
        private PdoType[] GetPdos(string pdoident)
        {
            List<PdoType> pdos = new List<PdoType>();
            XmlNodeList pdoNodes = XmlNodeThis.SelectNodes(pdoident);
            foreach (XmlNode pdoNode in pdoNodes)
            {
                pdos.Add(new PdoType(pdoNode, Exfactory));
            }
            return pdos.ToArray();
        }

        /// <summary>
        /// "//Module" takes the first Module element anywhere in the document, so any later modules
        /// are ignored. All child wrappers are created here, and the getters return these cached
        /// instances.
        /// </summary>
        public ModuleType(XmlDocument xmlDoc, ExceptionFactory exfactory) : base(xmlDoc.SelectSingleNode("//Module"), exfactory)
        {
            _type = new ModuleTypeType(SelectSingleNode("Type"), Exfactory);
            _rxPdos = GetPdos("RxPdo");
            _txPdos = GetPdos("TxPdo");
            _safetyParaMappings = GetPdos("SafetyParaMapping");
            // Profile is optional. Without that node it stays null, so callers must check it,
            // unlike the PDO arrays.
            XmlNode profileNode = SelectOptionalSingleNode("Profile");
            if (profileNode != null)
            {
                _profile = new ProfileType(profileNode, Exfactory);
            }
            else
            {
                _profile = null;
            }
        }

        public ModuleTypeType Type
        {
            get
            {
                return _type;
            }
        }

        public PdoType[] RxPdo
        {
            get
            {
                return _rxPdos;
            }
        }

        public PdoType[] TxPdo
        {
            get
            {
                return _txPdos;
            }
        }

        public PdoType[] SafetyParaMapping
        {
            get
            {
                return _safetyParaMappings;
            }
        }

        public ProfileType Profile
        {
            get
            {
                return _profile;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    class EtherCATInfoDescriptionsModule : ModuleType
    {
        public EtherCATInfoDescriptionsModule(XmlDocument xmlDoc, ExceptionFactory exfactory) : base(xmlDoc, exfactory)
        {
        }

        /// <summary>
        /// Read from the Module element's attribute on every access rather than cached.
        /// </summary>
        public string Crc32
        {
            get
            {
                return GetOptionalAttribute("Crc32");
            }
        }
    }
}
