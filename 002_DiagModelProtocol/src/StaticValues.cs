using System.Globalization;

namespace DiagModel.Protocol
{
    /// <summary>
    /// Supplier names for the supplier codes units report. No supplier table is held anywhere in
    /// the project, so the code itself is returned as the supplier.
    /// </summary>
    public static class StaticValues
    {
        public static string BMWSuppliers(string hexCode)
        {
            return hexCode;
        }

        public static string BMWSuppliersUDS(int supplierNumber)
        {
            return supplierNumber.ToString(CultureInfo.InvariantCulture);
        }
    }
}
