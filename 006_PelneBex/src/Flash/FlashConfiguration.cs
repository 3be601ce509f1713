namespace Flash
{
    /// <summary>
    /// Program settings read from Config.xml (tuner) or ClientConfig.xml (client) by XmlSerializer.
    /// </summary>
    public class FlashConfiguration
    {
        /// <summary>Refuse reads and writes when the supply is under 12 volts.</summary>
        public bool RequireVoltage { get; set; }

        /// <summary>Gap between CAN frames, handed to the protocol as InterPacketTime.</summary>
        public int FrameDelay { get; set; }

        /// <summary>Log every message to and from the cable.</summary>
        public bool LogComms { get; set; }

        /// <summary>Image shown at the top of the client screen.</summary>
        public string TopImage { get; set; }
    }
}
