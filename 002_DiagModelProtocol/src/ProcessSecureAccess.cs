// Security access (service 27) for the Process* jobs. The unit is asked for a seed at the level
// the module's ProtocolConfig.Login gives (01 when none is set); the key would go back at the
// next level (27 02 after 27 01). No code or data in the project shows how a key is computed
// from a seed for any ProtocolConfig.SeedKey method, so no key algorithm is written here: access
// counts as granted only when the unit answers with an all-zero seed (already unlocked). Any
// other seed ends the exchange without a key, and SecureAccess returns false.
using System.Linq;
using DiagnoseFramework;
using NLog;

namespace DiagModel.Protocol
{
    public class ProcessSecureAccess
    {
        private readonly IControlModule _controlModule;
        private readonly IVehicleConnector _vehicleConnector;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ProcessSecureAccess(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            _controlModule = controlModule;
            _vehicleConnector = vehicleConnector;
        }

        public bool SecureAccess()
        {
            var level = _controlModule.ProtocolConfig.Login > 0 ? (byte) _controlModule.ProtocolConfig.Login : (byte) 0x01;
            var response = _vehicleConnector.SendRead(new byte[] {0x27, level});
            if (response.Length < 3 || response[0] != 0x67 || response[1] != level)
            {
                return false;
            }
            if (response.Skip(2).All(b => b == 0x00))
            {
                return true;
            }
            _logger.Info("No key algorithm for seed/key method " + _controlModule.ProtocolConfig.SeedKey);
            return false;
        }
    }
}
