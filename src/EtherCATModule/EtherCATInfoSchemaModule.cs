/*
 * Wraps the nodes of a parsed module XML document in typed objects that read element text and
 * attributes. AbstractXMLType holds the node and the ExceptionFactory, and every derived type uses
 * its helpers. The mandatory helpers raise ESIXmlError with a specific ErrorDetail when something
 * is absent or malformed, while the optional ones return null. Child collections such as PDO
 * entries, dictionary data types and objects are built in constructors, so structural errors
 * surface when the parent is created. Scalar values such as BitLen, names and enum numbers are
 * read and checked each time their property is used, and all XPath lookups are relative to the
 * wrapped node.
 */
using System;
using System.Linq;
using System.Xml;

using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule
{
    [ConditionalActivateMessages("AP.Safety")]
    internal abstract class AbstractXMLType
    {
        /// <summary>
        /// Children receive their parent's factory, so every error in the tree carries the same
        /// call's context.
        /// </summary>
        private ExceptionFactory _exfactory;
        private XmlNode _xmlnode;

        /// <summary>
        /// The constructor accepts a null node; the error appears only here, on first use, as
        /// MissingXmlNode.
        /// </summary>
        protected XmlNode XmlNodeThis
        {
            get
            {
                Assert(_xmlnode != null, ErrorDetail.MissingXmlNode);
                return _xmlnode;
            }
        }

        protected ExceptionFactory Exfactory
        {
            get
            {
                return _exfactory;
            }
        }

        /// <summary>
        /// Every assertion in this tree reports ESIXmlError; only the detail varies.
        /// </summary>
        protected void Assert(bool bCondition, ErrorDetail errorDetail) 
        {
            Exfactory.Assert(bCondition, ErrorID.ESIXmlError, errorDetail);
        }

        /// <summary>
        /// A missing attribute raises MissingXmlAttribute. A present attribute that holds only
        /// blanks passes the check.
        /// </summary>
        protected string GetAttribute(string attr) 
        {
            string val = GetOptionalAttribute(attr);
            Assert(val != null, ErrorDetail.MissingXmlAttribute);
            return val;
        }

        /// <summary>
        /// Accepts exactly 'true', '1', 'false' and '0' after trimming, compared case-sensitively,
        /// so 'True' or 'yes' raises InvalidBooleanLiteral. The final return false is reached only
        /// for 'false' and '0', because the failing assert throws.
        /// </summary>
        protected bool GetBoolAttribute(string attr) 
        {
            string val = GetAttribute(attr);
            if (val == "true")
            {
                return true;
            }
            
            if (val == "1")
            {
                return true;
            }
            
            if (val == "false")
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            else
                if (val == "0")
                {
                    TestHelper.DoNothingButRespectCodingRules();
                }
                else
                {
                    Assert(false, ErrorDetail.InvalidBooleanLiteral);
                }

            return false;
        }

        /// <summary>
        /// Returns null when the attribute is absent; otherwise returns its value without
        /// surrounding whitespace, so ' 1 ' reads as '1'.
        /// </summary>
        protected string GetOptionalAttribute(string attr) 
	    {
            string val = null;

            XmlNode attribute = XmlNodeThis.Attributes.GetNamedItem(attr);
            if (attribute != null)
            {
                val = attribute.Value.Trim(); 
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            return val;
	    }

        /// <summary>
        /// Takes the first node the XPath matches; no match raises MissingXmlNode.
        /// </summary>
        protected XmlNode SelectSingleNode(string path) 
        {            
            XmlNode node = SelectOptionalSingleNode(path);
            Assert(node != null, ErrorDetail.MissingXmlNode);
            return node;
        }

        protected XmlNode SelectOptionalSingleNode(string path) 
        {
            XmlNode result = XmlNodeThis.SelectSingleNode(path);
            return result;
        }

        /// <summary>
        /// Returns null when the element is missing or has no children; otherwise returns the
        /// trimmed value of its first child node.
        /// </summary>
        protected string GetOptionalText(string path) 
        {
            string txt = null;
            
            XmlNode node = XmlNodeThis.SelectSingleNode(path);
            if ((node != null) && node.HasChildNodes)
            {
                txt = node.FirstChild.Value.Trim();
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
	        
            return txt;
        }

        /// <summary>
        /// A missing element raises MissingXmlNode, and an element without children raises
        /// MissingXmlChildNodes.
        /// </summary>
        protected string GetMandatoryText(string path) 
        {
	        XmlNode node = SelectSingleNode(path);
	        Assert(node.HasChildNodes, ErrorDetail.MissingXmlChildNodes);
	        return node.FirstChild.Value.Trim();            
        }

        /// <summary>
        /// Wraps every match in document order; no match gives an empty array, not null.
        /// </summary>
        protected NameType[] GetNames(string path) 
        {
            System.Collections.Generic.List<NameType> list = new System.Collections.Generic.List<NameType>();
            XmlNodeList nodelist = XmlNodeThis.SelectNodes(path);
            foreach(XmlNode node in nodelist)
            {
                list.Add(new NameType(node, Exfactory));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Stores the node and factory without checks. Validation happens in derived constructors
        /// and on property access.
        /// </summary>
        public AbstractXMLType(XmlNode node, ExceptionFactory exfactory)
        {
            _exfactory = exfactory;
            _xmlnode = node;
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal abstract class AbstractTextType : AbstractXMLType
    {
        public AbstractTextType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }

        /// <summary>
        /// Null when the element has no children; otherwise the trimmed first child value.
        /// </summary>
        public string Value
        {
            get
            {
                if (XmlNodeThis.HasChildNodes)
                {
                    return XmlNodeThis.FirstChild.Value.Trim();
                }
                    
                return null;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class NameType : AbstractTextType
    {
        public NameType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }
    }
    
    [ConditionalActivateMessages("AP.Safety")]
    internal class PdoType : AbstractXMLType
    {
        /// <summary>
        /// Filled once in the constructor, and the same array is returned on every read.
        /// </summary>
        private PdoTypeEntry[] _entries;

        /// <summary>
        /// Each Entry child becomes a PdoTypeEntry, so a malformed entry, for example one without
        /// Index, makes construction of the whole PDO fail.
        /// </summary>
        private PdoTypeEntry[] GetEntries()
        {
            System.Collections.Generic.List<PdoTypeEntry> list = new System.Collections.Generic.List<PdoTypeEntry>();
            XmlNodeList nodelist = XmlNodeThis.SelectNodes("Entry");
            foreach (XmlNode node in nodelist)
            {
                list.Add(new PdoTypeEntry(node, Exfactory));
            }
            return list.ToArray();
        }

        public PdoType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            this._entries = GetEntries();
        }

        public PdoTypeEntry[] Entry
        {
            get
            {
                return this._entries;
            }
        }

        /// <summary>
        /// Read on each access and mandatory here, so check SRA_ParameterSpecified first when the
        /// attribute may be absent.
        /// </summary>
        public bool SRA_Parameter
        {
            get
            {
                return GetBoolAttribute("SRA_Parameter");
            }
        }
        public bool SRA_ParameterSpecified
        {
            get
            {
                return !(GetOptionalAttribute("SRA_Parameter") == null);
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class PdoTypeEntry : AbstractXMLType
    {
        private EntryTypeIndex _index;
        private NameType[] _names;
        private EntryTypeDataType _dataType;
        
        /// <summary>
        /// Index is mandatory and raises MissingXmlNode when absent. Names may be an empty array,
        /// and DataType is null when that element is absent.
        /// </summary>
        public PdoTypeEntry(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            this._index = new EntryTypeIndex(SelectSingleNode("Index"), Exfactory);
            this._names = GetNames("Name");
            
            XmlNode datanode = SelectOptionalSingleNode("DataType");
            if (datanode != null)
            {
                this._dataType = new EntryTypeDataType(datanode, Exfactory);
            }
            else
            {
                this._dataType = null;
            }
        }

        public EntryTypeIndex Index
        {
            get
            {
                return this._index;
            }
        }

        public string SubIndex
        {
            get
            {
                return GetOptionalText("SubIndex");
            }
        }

        /// <summary>
        /// Parsed on each access with int.TryParse, so '8' gives 8 while text such as '8 bits'
        /// raises InvalidBitLenFormat. A missing BitLen element fails first, as MissingXmlNode.
        /// </summary>
        public int BitLen
        {
            get
            {
                int iValue = 0;
                bool isNumeric = int.TryParse(GetMandatoryText("BitLen"), out iValue);
                Assert(isNumeric, ErrorDetail.InvalidBitLenFormat);
                return iValue;
            }
        }

        public NameType[] Name
        {
            get
            {
                return this._names;
            }
        }

        public string Comment
        {
            get
            {
                return GetOptionalText("Comment");
            }
        }

        public EntryTypeDataType DataType
        {
            get
            {
                return this._dataType;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class EntryTypeIndex : AbstractTextType
    {
        public EntryTypeIndex(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class EntryTypeDataType : AbstractTextType
    {
        public EntryTypeDataType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class ProfileType: AbstractXMLType
    {
        private DictionaryType _dictionary;

        /// <summary>
        /// Dictionary is optional, and Item returns null when the profile has none.
        /// </summary>
        public ProfileType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            XmlNode dictionarynode = SelectOptionalSingleNode("Dictionary");
            if (dictionarynode != null)
            {
                this._dictionary = new DictionaryType(dictionarynode, Exfactory);
            }
            else
            {
                this._dictionary = null;
            }
        }

        public DictionaryType Item
        {
            get
            {
                return this._dictionary;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class DictionaryType : AbstractXMLType
    {
         /// <summary>
         /// Null when the dictionary has no DataTypes element; an empty array when that element
         /// exists but has no DataType children.
         /// </summary>
         private DataTypeType[] _datatypes;
        private ObjectType[] _objects;

        private DataTypeType[] GetDataTypes()
        {
            DataTypeType[] datatypes = null;

            XmlNode datanode = SelectOptionalSingleNode("DataTypes");
            if (datanode != null)
            {
                System.Collections.Generic.List<DataTypeType> datatypelist =new System.Collections.Generic.List<DataTypeType>();
                XmlNodeList nodelist = datanode.SelectNodes("DataType");
                foreach (XmlNode node in nodelist)
                {
                    datatypelist.Add(new DataTypeType(node, Exfactory));
                }
                datatypes = datatypelist.ToArray();
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            return datatypes;
        }

        /// <summary>
        /// The Objects element is mandatory and raises MissingXmlNode when absent. An Objects
        /// element without Object children yields an empty array.
        /// </summary>
        private ObjectType[] GetObjects()
        {
            System.Collections.Generic.List<ObjectType> list = new System.Collections.Generic.List<ObjectType>();
            XmlNode objectsnode = SelectSingleNode("Objects");
            XmlNodeList nodelist = objectsnode.SelectNodes("Object");
            foreach(XmlNode node in nodelist)
            {
                list.Add(new ObjectType(node, Exfactory));
            }
            return list.ToArray();
        }

        public DictionaryType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            this._datatypes = GetDataTypes();
            this._objects = GetObjects();
        }

        public DataTypeType[] DataTypes
        {
            get
            {
                return this._datatypes;
            }
        }

        public ObjectType[] Objects
        {
            get
            {
                return this._objects;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class DataTypeType : AbstractXMLType
    {
        /// <summary>
        /// Holds one kind of child only: ArrayInfoType, SubItemType or EnumInfoType objects.
        /// </summary>
        private object[] _items;
        
        private EnumInfoType[] GetEnumInfos()
        {
            System.Collections.Generic.List<EnumInfoType> list = new System.Collections.Generic.List<EnumInfoType>();
            XmlNodeList nodelist = XmlNodeThis.SelectNodes("EnumInfo");
            foreach (XmlNode node in nodelist)
            {
                list.Add(new EnumInfoType(node, Exfactory));
            }
            return list.ToArray();
        }

        private SubItemType[] GetSubItems()
        {
            System.Collections.Generic.List<SubItemType> list = new System.Collections.Generic.List<SubItemType>();
            XmlNodeList nodelist = XmlNodeThis.SelectNodes("SubItem");
            foreach (XmlNode node in nodelist)
            {
                list.Add(new SubItemType(node, Exfactory));
            }
            return list.ToArray();
        }

        private ArrayInfoType[] GetArrayInfos()
        {
            System.Collections.Generic.List<ArrayInfoType> list = new System.Collections.Generic.List<ArrayInfoType>();
            XmlNodeList nodelist = XmlNodeThis.SelectNodes("ArrayInfo");
            foreach (XmlNode node in nodelist)
            {
                list.Add(new ArrayInfoType(node, Exfactory));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Takes the first non-empty list in the order ArrayInfo, SubItem, EnumInfo and ignores the
        /// others. A data type with two SubItem children and one EnumInfo child ends up with two
        /// SubItemType items, and one with none of these children gets an empty EnumInfoType array.
        /// EnumInfo children are parsed, and their required Text checked, only when the two earlier
        /// lists are empty.
        /// </summary>
        public DataTypeType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            _items = GetArrayInfos(); 
            if (_items == null || (_items.Length <= 0))
            {
                _items = GetSubItems();
                if (_items == null || (_items.Length <= 0))
                {
                    _items = GetEnumInfos();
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

        public string Name 
        {
            get 
            {
                return GetMandatoryText("Name");
            }
        }

        /// <summary>
        /// Callers must test each element's runtime type to learn which kind they received.
        /// </summary>
        public object[] Items
        {
            get
            {
                return this._items;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class EnumInfoType : AbstractXMLType
    {
        private NameType[] _texts;

        /// <summary>
        /// At least one Text child is required at construction; otherwise InvalidEnumInfo is
        /// raised.
        /// </summary>
        public EnumInfoType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            this._texts = GetNames("Text");
            Assert((this._texts != null) &&  (this._texts.Length > 0), ErrorDetail.InvalidEnumInfo);
        }

        public NameType[] Text
        {
            get
            {
                return this._texts;
            }
        }

        /// <summary>
        /// Parsed on each read. A missing Enum element raises MissingXmlNode, and non-integer text
        /// raises InvalidEnumFormat.
        /// </summary>
        public int Enum
        {
            get
            {
                int result = 0;
                Assert( int.TryParse(GetMandatoryText("Enum"), out result), ErrorDetail.InvalidEnumFormat);
                return result;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class SubItemType : AbstractXMLType
    {
        public SubItemType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }

        /// <summary>
        /// SubIdx is optional. Name and Type are mandatory but are checked only when read.
        /// </summary>
        public string SubIdx
        {
            get
            {
                return GetOptionalText("SubIdx");
            }
        }

        public string Name
        {
            get
            {
                return GetMandatoryText("Name");
            }
        }

        public string Type
        {
            get
            {
                return GetMandatoryText("Type");
            }        	
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class ArrayInfoType : AbstractXMLType
    {
        /// <summary>
        /// Carries only the node, yet an ArrayInfo child being present still decides DataTypeType's
        /// item kind.
        /// </summary>
        public ArrayInfoType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class ObjectType: AbstractXMLType
    {
        private ObjectTypeIndex _index;
        private ObjectInfoType _info;

        /// <summary>
        /// Index is mandatory when the object is built. Info is optional and null when absent. Type
        /// is mandatory but checked only when read.
        /// </summary>
        public ObjectType(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
            this._index = new ObjectTypeIndex(SelectSingleNode("Index"), Exfactory);

            XmlNode infonode = SelectOptionalSingleNode("Info");
            if (infonode != null)
            {
                this._info = new ObjectInfoType(infonode, Exfactory);
            }
            else
            {
                this._info = null;
            }
        }

        public ObjectTypeIndex Index
        {
            get
            {
                return this._index;
            }
        }

        public string Type
        {
            get
            {
                return GetMandatoryText("Type");
            }
        }

        public ObjectInfoType Info
        {
            get
            {
                return this._info;
            }
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class ObjectTypeIndex : AbstractTextType
    {
        public ObjectTypeIndex(XmlNode node, ExceptionFactory exfactory)
            : base(node, exfactory)
        {
        }
    }

    [ConditionalActivateMessages("AP.Safety")]
    internal class ObjectInfoType : AbstractXMLType
    {
        /// <summary>
        /// Parallel arrays: _itemsElementNames[k] names the element that produced _items[k].
        /// </summary>
        private object[] _items;
        private ItemsChoiceType1[] _itemsElementNames;

        /// <summary>
        /// Decodes two hex digits per byte from even offsets, so '0A1F' gives bytes 0x0A and 0x1F.
        /// An odd length makes the last Substring throw, and non-hex digits make Convert.ToByte
        /// throw; both become InvalidHexFormat.
        /// </summary>
        private byte[] HexBinary2Bytes(string hex)
        {
            bool bConverted = true;
            byte[] decoded = null;
            try
            {
                decoded = Enumerable.Range(0, hex.Length)
                                    .Where(x => x % 2 == 0)
                                    .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                                    .ToArray(); // ToArray() instead of .ToArray<byte>
            }
            catch
            {
                bConverted = false;
            }
            Assert(bConverted, ErrorDetail.InvalidHexFormat);
            return decoded;
        }

        /// <summary>
        /// Collects items in a fixed order, not document order. MinData, MaxData and DefaultData
        /// are decoded to byte arrays, MinValue, MaxValue, DefaultValue and DefaultString are kept
        /// as strings, and then one ObjectInfoTypeSubItem is added per SubItem child in document
        /// order. For example, an Info with DefaultValue '5' and two SubItems gives Items ['5',
        /// sub1, sub2] with names [DefaultValue, SubItem, SubItem]. Only the first match of each
        /// single-valued element is read.
        /// </summary>
        private void GetItemsWithNames(out object[] items, out ItemsChoiceType1[] names)
        {
            System.Collections.Generic.List<object> itemlist = new System.Collections.Generic.List<object>();
            System.Collections.Generic.List<ItemsChoiceType1> namelist = new System.Collections.Generic.List<ItemsChoiceType1>();

            string item = GetOptionalText("MinData");
            if (item != null)
            {
                itemlist.Add(HexBinary2Bytes(item));
                namelist.Add(ItemsChoiceType1.MinData);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("MaxData");
            if (item != null)
            {
                itemlist.Add(HexBinary2Bytes(item));
                namelist.Add(ItemsChoiceType1.MaxData);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("DefaultData");
            if (item != null)
            {
                itemlist.Add(HexBinary2Bytes(item));
                namelist.Add(ItemsChoiceType1.DefaultData);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("MinValue");
            if (item != null)
            {
                itemlist.Add(item);
                namelist.Add(ItemsChoiceType1.MinValue);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("MaxValue");
            if (item != null)
            {
                itemlist.Add(item);
                namelist.Add(ItemsChoiceType1.MaxValue);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("DefaultValue");
            if (item != null)
            {
                itemlist.Add(item);
                namelist.Add(ItemsChoiceType1.DefaultValue);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }
            
            item = GetOptionalText("DefaultString");
            if (item != null)
            {
                itemlist.Add(item);
                namelist.Add(ItemsChoiceType1.DefaultString);
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            XmlNodeList subitemlist = XmlNodeThis.SelectNodes("SubItem");
            foreach (XmlNode subitemnode in subitemlist)
            {
                itemlist.Add(new ObjectInfoTypeSubItem(subitemnode, Exfactory));
                namelist.Add(ItemsChoiceType1.SubItem);
            }

            items = itemlist.ToArray();
            names = namelist.ToArray();
        }

        public ObjectInfoType(XmlNode node, ExceptionFactory exfactory)
            :  base(node, exfactory)
        {
            GetItemsWithNames(out _items, out _itemsElementNames);
        }

        public object[] Items
        {
            get
            {
                return this._items;
            }
        }

        public ItemsChoiceType1[] ItemsElementName
        {
            get
            {
                return this._itemsElementNames;
            }
        }
    }
}
