using System.Collections.Generic;
using DiagnoseFramework;

namespace Flash
{
    /// <summary>
    /// What one read of an ECU gives: its type, VIN, parameters and flash contents, with the output
    /// path and memory range chosen for the read. Serialized into client files.
    /// </summary>
    public class FlashReadData
    {
        public FlashReadData()
        {
            ECUParameters = new List<EcuParameter>();
        }

        public string ModuleId { get; set; }
        public string VIN { get; set; }
        public string OutputPath { get; set; }
        /// <summary>Flash contents from ReadMemStart up to (not including) ReadMemStop.</summary>
        public byte[] ReadData { get; set; }
        /// <summary>Start address in hex, e.g. "800000".</summary>
        public string ReadMemStart { get; set; }
        /// <summary>End address in hex, one past the last byte read, e.g. "900000".</summary>
        public string ReadMemStop { get; set; }
        /// <summary>ReadMemStart/ReadMemStop were chosen by the user instead of the ECU's window.</summary>
        public bool CustomMemRange { get; set; }
        public List<EcuParameter> ECUParameters { get; set; }
        /// <summary>The "Prog Code" parameter, written back to the ECU after programming.</summary>
        public string ProgrammingCode { get; set; }
        /// <summary>The customer who read the car (client side), for the tuner.</summary>
        public Customer Customer { get; set; }
    }
}
