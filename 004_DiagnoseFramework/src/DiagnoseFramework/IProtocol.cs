/*
 * Defines the contract for a byte-level protocol that is initialized with command lists, kept
 * alive, and used to exchange raw byte frames one at a time or in batches.
 */
using System.Collections.Generic;

namespace DiagnoseFramework
{
	public interface IProtocol
	{
		bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults);

		bool Initialize(CommandContainer[] initialCommand);

		void KeepAlive(CommandContainer[] keepAliveCommand);

		void ConfigureInterfaceForSimulation();

		void Disconnect();

		List<byte[]> SendRead(List<byte[]> dataToSend);

		byte[] SendRead(byte[] dataToSend);

		byte[] Read();

		void Send(byte[] dataToSend);
	}
}
