using System.Collections.Generic;
using DiagnoseFramework;

namespace VciNet
{
    /// <summary>
    /// Contract for one vehicle bus session: initialize, keep alive, send and read, then
    /// disconnect.
    /// </summary>
    public interface IProtocol
    {
        /// <summary>
        /// Sends the initial command and returns the device's reply, split into parts when the
        /// protocol gives several responses; the result says whether the connection was made.
        /// </summary>
        bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults);

        /// <summary>
        /// Tell the interface to connect to the vehicle
        /// </summary>
        /// <returns>true if success</returns>
        bool Initialize(CommandContainer[] initialCommand);

        /// <summary>
        /// Keepalive
        /// </summary>
        void KeepAlive(CommandContainer[] keepAliveCommand);

        /// <summary>
        /// Configure the device to work in simulation mode
        /// </summary>
        void ConfigureInterfaceForSimulation();

        /// <summary>
        /// Tell the interface to disconnect
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Send a message then waits for a response
        /// </summary>
        List<byte[]> SendRead(List<byte[]> dataToSend);

        /// <summary>
        /// Send a message then waits for a response
        /// </summary>
        byte[] SendRead(byte[] dataToSend);

        /// <summary>
        /// Just wait for a response
        /// </summary>
        byte[] Read();

        /// <summary>
        /// Just send a message without waiting for a response
        /// </summary>
        void Send(byte[] dataToSend);
    }
}
