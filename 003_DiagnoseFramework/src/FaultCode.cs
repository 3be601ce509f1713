using System.Collections.Generic;

namespace DiagnoseFramework
{
	#region FaultCode
	/// <summary>
	///  Contains information about a device reported fault code.
	/// </summary>
	public struct FaultCode
	{
        /// <summary>
        /// FaultCode is a struct, so assigning it or reading it from a dictionary yields a copy;
        /// changing a property on that copy leaves the stored entry untouched.
        /// </summary>
        private string altCode;

        /// <summary>
        /// Contains a possible alternate PCode.
        /// </summary>
        public string AltCode
        {
            get { return altCode; }
            set { altCode = value; }
        }
	    
		private uint faultId;

		/// <summary>
		///  The unique identifier for the fault.
		/// </summary>
		public uint FaultId
		{
			get{ return faultId; }
			set { faultId = value; }
		}

		private string faultDesc;

		/// <summary>
		///  A textual interpretation of the fault's meaning.
		/// </summary>
		public string FaultDesc
		{
			get{ return faultDesc; }
			set { faultDesc = value; }
		}

		/// <summary>
		/// The reference-type members (lists and arrays) are shared between copies of the struct,
		/// so changing their contents is visible through every copy.
		/// </summary>
		private List<string> faultStatusDesc;

		/// <summary>
		/// The status of the fault. (Current/5 times/Memorized)
		/// </summary>
		public List<string> FaultStatusDesc
		{
			// Null by default; callers must create the list before adding entries.
			get{ return faultStatusDesc; }
			set { faultStatusDesc = value; }
		}

		private FreezeFrame[] freezeFrames;

        /// <summary>
        /// Null until assigned, as in any default struct.
        /// </summary>
        public FreezeFrame[] FreezeFrames
        {
            get { return freezeFrames; }
            set { freezeFrames = value; }
        }

        /// <summary>
        /// Defaults to zero when the struct is created with default values.
        /// </summary>
        private int frequencyCounter;

        /// <summary>
        /// The number of time the fault has occured.
        /// </summary>
        public int FrequencyCounter
        {
            get { return frequencyCounter; }
            set { frequencyCounter = value; }
        }

        private string infoLink;

        public string InfoLink
        {
            get { return infoLink; }
            set { infoLink = value; }
        }

        private string pCode;

        public string PCode
        {
            get { return pCode; }
            set { pCode = value; }
        }

        private PFreezeFrame[] pFreezeFrames;

        public PFreezeFrame[] PFreezeFrames
        {
            get { return pFreezeFrames; }
            set { pFreezeFrames = value; }
        }

        private int priority;

        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// The backing field is spelled differently from the property; Subtract reads and writes
        /// it.
        /// </summary>
        private bool substract;

        public bool Subtract
        {
            get { return substract; }
            set { substract =value; }
        }
	}
    #endregion
}
