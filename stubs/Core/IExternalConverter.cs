// Stand-in for the EtherCAT device editor that loads this plug-in (not available here): the
// interface through which the editor calls an external device description converter.
namespace PELTELOR.ElreVia.DeviceEditorEthercat.ExternalConverter
{
    public interface IExternalConverter
    {
        void GenerateDevice(string stNativeDesc, string stDeviceName, string stSDDFile, string stModuleIdent, out byte[] byParamData);
    }
}
