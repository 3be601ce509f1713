using System;
using System.Collections.Generic;

#region ControlModules
namespace DiagnoseFramework
{
    /// <summary>
    /// Collection of ControlModule Objects
    /// </summary>
    public class ControlModules: System.Collections.CollectionBase
    {
        /// <summary>
        /// Add a ControlModule to the collection
        /// </summary>
        /// <param name="controlModule">ControlModule Object</param>
        public void Add(IControlModule controlModule)
        {
            // The index is taken from the position in the list right after adding; removing an
            // earlier module later leaves the stored Index values of the ones behind it out of
            // step with their positions.
            List.Add(controlModule);
            controlModule.Index = List.IndexOf(controlModule);
        }

        /// <summary>
        /// Remove a ControlModule from the collection by it's index
        /// </summary>
        /// <param name="index">Module Index</param>
        public void Remove(int index)
        {
            // An index outside 0..Count-1 is ignored silently rather than throwing.
            if (index > Count - 1 )
            {

            }
            else if (index < 0 )
            {

            }
            else
            {
                List.RemoveAt(index);
            }
        }	

        /// <summary>
        /// Return a ControlModule by it's index
        /// </summary>
        /// <param name="index">Module Index</param>
        /// <returns>Control Module</returns>
        public ControlModule Item( int index )
        {
            // The cast throws InvalidCastException if the stored object is an IControlModule that
            // is not a ControlModule.
            return (ControlModule) List[index];
        }
    }
}
#endregion
