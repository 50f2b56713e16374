/*
 * Defines the XML shape of the safety device description. A safety_device_facet root holds info,
 * protocol_info, a list of parameters elements and io_structure, and XmlSerializer reads and
 * writes all of them through public fields. The XmlAttribute, XmlText and XmlElement markings
 * decide whether a field becomes an attribute, element text or child elements. channelType nests
 * in itself, so inputs and outputs can hold struct channels with channels inside.
 */
using System.Xml.Serialization;

/*---------------------------------------------------------------------*
 * Classes of the safety device description (SDD), in the form that
 * xsd.exe /fields gives, as SDDBuilder fills them and XmlSerializer
 * writes them.
 *---------------------------------------------------------------------*/
namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public partial class safety_device_facet
    {
        public safety_device_facetInfo info;

        public safety_device_facetProtocol_info protocol_info;

        /// <summary>
        /// XmlElement on an array writes each entry as its own parameters element directly under
        /// the root, with no wrapping element.
        /// </summary>
        [XmlElement("parameters")]
        public params_facetType[] parameters;

        public safety_device_facetIo_structure io_structure;

        [XmlAttribute]
        public string name;
    }

    [XmlType(AnonymousType = true)]
    public partial class safety_device_facetInfo
    {
        [XmlAttribute]
        public string file_id;

        [XmlAttribute]
        public string device_info;

        [XmlAttribute]
        public string creator_info;
    }

    [XmlType(AnonymousType = true)]
    public partial class safety_device_facetProtocol_info
    {
        public safety_device_facetProtocol_infoProtocol_type protocol_type;

        /// <summary>
        /// XmlArrayItem makes stack_params_info a wrapping element with one blob_section child per
        /// array entry.
        /// </summary>
        [XmlArrayItem("blob_section", IsNullable = false)]
        public safety_device_facetProtocol_infoBlob_section[] stack_params_info;

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public uint protocol_params_facet;

        /// <summary>
        /// By XmlSerializer's Specified convention, protocol_params_facet is written only when this
        /// is true; a value set without it is left out.
        /// </summary>
        [XmlIgnore]
        public bool protocol_params_facetSpecified;

        [XmlAttribute]
        public uint module_adr_param;

        /// <summary>
        /// Same convention: module_adr_param is written only when this is true.
        /// </summary>
        [XmlIgnore]
        public bool module_adr_paramSpecified;
    }

    [XmlType(AnonymousType = true)]
    public partial class safety_device_facetProtocol_infoProtocol_type
    {
        [XmlAttribute]
        public bool fail_safe;

        /// <summary>
        /// XmlText writes the number as the element's own text, beside its fail_safe attribute.
        /// </summary>
        [XmlText]
        public ushort Value;
    }

    [XmlType(AnonymousType = true)]
    public partial class safety_device_facetProtocol_infoBlob_section
    {
        [XmlAttribute]
        public uint bit_offset;

        [XmlAttribute]
        public uint bit_length;

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string type;
    }

    public partial class params_facetType
    {
        /// <summary>
        /// Written as a param_list element with one param child per entry.
        /// </summary>
        [XmlArrayItem("param", IsNullable = false)]
        public params_facetTypeParam[] param_list;

        public params_facetTypeCrc_info crc_info;

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public bool motorola;

        [XmlAttribute]
        public bool has_unit;

        [XmlAttribute]
        public uint blob_size;
    }

    [XmlType(AnonymousType = true)]
    public partial class params_facetTypeParam
    {
        public string description;

        /// <summary>
        /// The two XmlElement markings let Items mix both kinds in array order: a
        /// params_facetTypeParamEnum_value is written as enum_value, a params_facetTypeParamRange
        /// as range. The tests read enum_value under enum params and range under Filter.
        /// </summary>
        [XmlElement("enum_value", typeof(params_facetTypeParamEnum_value))]
        [XmlElement("range", typeof(params_facetTypeParamRange))]
        public object[] Items;

        [XmlAttribute]
        public uint id;

        [XmlAttribute]
        public uint bit_offset;

        [XmlAttribute]
        public uint bit_length;

        /// <summary>
        /// Written as the member's name, so int_32, enum, blob or text.
        /// </summary>
        [XmlAttribute]
        public params_facetTypeParamType type;

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string default_value;

        [XmlAttribute]
        public string unit;

        [XmlAttribute]
        public bool hide;

        [XmlAttribute]
        public bool read_only;
    }

    [XmlType(AnonymousType = true)]
    public partial class params_facetTypeParamRange
    {
        [XmlAttribute]
        public long lower;

        [XmlAttribute]
        public long upper;
    }

    [XmlType(AnonymousType = true)]
    public partial class params_facetTypeParamEnum_value
    {
        [XmlAttribute]
        public long value;

        [XmlAttribute]
        public string name;
    }

    [XmlType(AnonymousType = true)]
    public enum params_facetTypeParamType
    {
        int_32,
        @enum,
        blob,
        text
    }

    [XmlType(AnonymousType = true)]
    public partial class params_facetTypeCrc_info
    {
        /// <summary>
        /// Each entry becomes a blob_section element directly inside crc_info, with no wrapper.
        /// </summary>
        [XmlElement("blob_section")]
        public params_facetTypeCrc_infoBlob_section[] blob_section;

        [XmlAttribute]
        public uint bit_offset;

        [XmlAttribute]
        public uint bit_length;

        [XmlAttribute]
        public uint null_substitute;

        [XmlAttribute]
        public uint start_value;

        [XmlAttribute]
        public uint polynom;

        [XmlAttribute]
        public params_facetTypeCrc_infoModification modification;

        [XmlAttribute]
        public uint xor_mask;
    }

    /// <summary>
    /// reflect_both is the only member and also the field's default value 0, so modification is
    /// written as reflect_both unless another number is cast in.
    /// </summary>
    [XmlType(AnonymousType = true)]
    public enum params_facetTypeCrc_infoModification
    {
        reflect_both
    }

    [XmlType(AnonymousType = true)]
    public partial class params_facetTypeCrc_infoBlob_section
    {
        [XmlAttribute]
        public uint bit_offset;

        [XmlAttribute]
        public uint bit_length;
    }

    [XmlType(AnonymousType = true)]
    public partial class safety_device_facetIo_structure
    {
        public io_sectionType inputs;

        public io_sectionType outputs;

        [XmlAttribute]
        public bool motorola;
    }

    public partial class io_sectionType
    {
        /// <summary>
        /// channel elements sit directly under inputs or outputs; the tests expect bit_length 48
        /// here for the 6-byte input frame and 56 for the 7-byte output frame.
        /// </summary>
        [XmlElement("channel")]
        public channelType[] channel;

        [XmlAttribute]
        public uint bit_length;
    }

    public partial class channelType
    {
        /// <summary>
        /// Child channels of a struct; their bit_offset counts from the struct's start, as the
        /// tests read 0, 1 and 2 under a struct at bit 8.
        /// </summary>
        [XmlElement("channel")]
        public channelType[] channel;

        [XmlAttribute]
        public uint bit_offset;

        [XmlAttribute]
        public uint bit_length;

        [XmlAttribute]
        public string description;

        [XmlAttribute]
        public string unit;

        [XmlAttribute]
        public string logical_type;

        [XmlAttribute]
        public channelTypeType type;
    }

    public enum channelTypeType
    {
        bits,
        @uint,
        @int,
        @struct
    }
}
