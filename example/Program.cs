// Stand-in for the EtherCAT device editor's side of the plug-in: it creates the converter as the
// editor does, through IExternalConverter, and converts one module of an ESI file.
// Usage: <ESI file> <device name> <SDD file> <module ident>
using System;

using PELTELOR.ElreVia.DeviceEditorEthercat.ExternalConverter;
using PELTELOR.ElreVia.SafetyESIConverter.SK1;

namespace PELTELOR.ElreVia.SafetyESIConverter.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IExternalConverter converter = new ESI2SDDConverter();
            try
            {
                byte[] byParamData;
                converter.GenerateDevice(GetArg(args, 0), GetArg(args, 1), GetArg(args, 2), GetArg(args, 3), out byParamData);
                Console.WriteLine("SDD file: " + args[2]);
                Console.WriteLine("CRC file: " + args[2] + ".crc");
                Console.WriteLine("F-Parameter data: " + string.Join(",", byParamData));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// A missing argument is handed on as null, so that the converter names it.
        /// </summary>
        private static string GetArg(string[] args, int iIndex)
        {
            return iIndex < args.Length ? args[iIndex] : null;
        }
    }
}
