namespace DiagModel.Protocol
{
    /// <summary>
    /// Reads and writes the coding and user data of a control unit.
    /// </summary>
    public interface ICoding
    {
        void SecureAccess(string seedKey);
        byte[] ReadCoding(byte[] blockID, bool seedKeyRequired, out bool success);
        bool WriteCoding(byte[] blockID, bool seedKeyRequired, byte[] codingData);
        byte[] ReadUserData(byte blockID, out bool success);
        bool WriteUserData(byte blockID, byte[] codingData);
        byte[] VAGCodingRead(out int result);
    }
}
