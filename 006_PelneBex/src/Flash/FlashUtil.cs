// Helpers for Flash: ECU type names, file sizes, and the PAF/DAF files.
// The PAF and DAF file layouts (and the ".522" file) cannot be worked out from the code: nothing
// in the project shows how their bytes are laid out or what their instructions do. So no reader
// or writer for them is written: ParsePAFBytes, PrepareInstructions and ProduceOutput throw
// NotSupportedException, and the jobs that need them (a PAF write, GenFile) fail with it.
using System;
using System.Collections.Generic;

namespace Flash
{
    public static class FlashUtil
    {
        /// <summary>
        /// The module id for an engine type number from Flash.DeterminePorscheEngineType. The
        /// numbers follow the identification it matched: -1 is an ME7.8.1T answering on K-line
        /// (recovery), 1/11 the ME7.8.1T variants B/C, 3 the 7.8 turbo, 8 the 7.8 NA, 9 the 7.8.1.
        /// </summary>
        public static string ConvertDmeidToDMEType(int dmeid)
        {
            switch (dmeid)
            {
                case -1:
                    return "ME781TRecovery";
                case 1:
                    return "ME781T";
                case 2:
                    return "SDI3";
                case 3:
                    return "ME78T";
                case 4:
                    return "SDI4";
                case 5:
                    return "MS31";
                case 6:
                    return "ME522";
                case 7:
                    return "ME72";
                case 8:
                    return "ME78";
                case 9:
                    return "ME781";
                case 10:
                    return "ME711";
                case 11:
                    return "ME782";
                case 12:
                case 13:
                case 14:
                    return "SDI9";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// A file to write must fill the module's flash window (see Flash.ValidateMemoryRange); an
        /// ME7.8.1T/ME7.8.2 also takes the 128 KiB map area alone.
        /// </summary>
        public static bool ValidateFileSize(int fileLength, string moduleId)
        {
            switch (moduleId)
            {
                case "ME72":
                    return fileLength == 0x80000;
                case "ME78":
                case "ME78T":
                case "ME781":
                case "ME711":
                    return fileLength == 0x100000;
                case "ME781T":
                case "ME781TRecovery":
                case "ME782":
                    return fileLength == 0x100000 || fileLength == 0x20000;
                case "SDI3":
                case "SDI4":
                case "SDI9":
                    return fileLength == 0x200000;
                default:
                    return false;
            }
        }

        public static List<IPAFCommand> ParsePAFBytes(byte[] pafData)
        {
            throw new NotSupportedException("The PAF file layout is not known");
        }

        public static IEnumerable<IPAFCommand> PrepareInstructions(List<IPAFCommand> pafCommands, out bool byteSwap, out int offsetAdd)
        {
            throw new NotSupportedException("The PAF file layout is not known");
        }

        public static void ProduceOutput(string exportFileName, string[] pafFiles, int transferSize)
        {
            throw new NotSupportedException("The PAF and DAF file layouts are not known");
        }
    }
}
