/*
 * Chooses a transport in Initialize by trying TP16CAN first and falling back to KWP2000, then
 * forwards every exchange to the chosen instance. _selectedProtocol is assigned only in
 * Initialize, so Send, Read and SendRead depend on Initialize having run, and each Initialize call
 * builds new instances.
 */
using DiagnoseFramework.Diag;
using System;
using System.Collections.Generic;

namespace DiagnoseFramework.KLineCanProtocols
{
    public class TP16 : IProtocol
    {
        #region Variable List

        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        private byte[] _lastSent;
        private int _keepAlive;
        private IProtocol _selectedProtocol;

        #endregion Variable List

        #region Constructor

        public TP16(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        #endregion Constructor

        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            _selectedProtocol = new TP16CAN(_protocolConfig, _microCAN2);
            if (_selectedProtocol.Initialize(initialCommands, out initResults))
            {
                return true;
            }
            // The fallback gets the same config, interface and commands; initResults comes from
            // whichever attempt ran last.
            _selectedProtocol = new KWP2000(_protocolConfig, _microCAN2);
            return _selectedProtocol.Initialize(initialCommands, out initResults);
        }

        public bool Initialize(CommandContainer[] initialCommand)
        {
            _selectedProtocol = new TP16CAN(_protocolConfig, _microCAN2);
            if (_selectedProtocol.Initialize(initialCommand))
            {
                return true;
            }
            _selectedProtocol = new KWP2000(_protocolConfig, _microCAN2);
            return _selectedProtocol.Initialize(initialCommand);
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            SendRead(keepAliveCommand[0].command);
        }

        /// <summary>
        /// No interface setup is done here for simulation.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
        }

        /// <summary>
        /// Any exception from the inner Disconnect is swallowed, including the one raised when no
        /// protocol was ever selected.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _selectedProtocol.Disconnect();
            }
            catch (Exception)
            {
            }
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return _selectedProtocol.SendRead(dataToSend);
        }

        /// <summary>
        /// A null reply from the inner protocol becomes an empty array, so callers can always test
        /// Length.
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            byte[] recData = _selectedProtocol.SendRead(dataToSend);
            if (recData != null)
            {
                return recData;
            }
            return new byte[0];
        }

        public byte[] Read()
        {
            return _selectedProtocol.Read();
        }

        public void Send(byte[] dataToSend)
        {
            _selectedProtocol.Send(dataToSend);
        }
    }
}
