// Stand-in for the EtherCAT device editor that loads this plug-in (not available here): its
// TypeGuidAttribute, which gives a plug-in class a fixed type GUID that the editor reads from
// the class's metadata.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid)
        {
        }
    }
}
