namespace DiagnoseFramework
{
    /// <summary>
    /// This class stores information about the current customer.
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// All fields are plain strings with no validation; any of them may be null until set.
        /// </summary>
        private string customerName;

        /// <summary>
        /// The name of the customer that owns the vehicle.
        /// </summary>
        public string CustomerName
        {
            get { return customerName; }
            set { customerName = value; }
        }

        private string vin;

        /// <summary>
        /// The Vehicle Identification Number of the currently selected vehicle.
        /// </summary>
        public string VIN
        {
            get { return vin; }
            set { vin = value; }
        }

        private string licenseNumber;

        /// <summary>
        /// The license plate number of the vehicle.
        /// </summary>
        public string LicenseNumber
        {
            get { return licenseNumber; }
            set { licenseNumber = value; }
        }

        /// <summary>
        /// Year is held as text, so no range or format is enforced.
        /// </summary>
        private string year;

        /// <summary>
        /// The model year of the vehicle.
        /// </summary>
        public string Year
        {
            get { return year; }
            set { year = value; }
        }

        private string manufacturer;

        /// <summary>
        /// The manufacturer of the vehicle.
        /// </summary>
        public string Make
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }

        private string vehicleModel;

        /// <summary>
        /// The model name of the vehicle.
        /// </summary>
        public string Model
        {
            get { return vehicleModel; }
            set { vehicleModel = value; }
        }

        /// <summary>
        /// These public fields sit beside the wrapped properties and behave the same way, but
        /// cannot be data-bound or overridden as properties can.
        /// </summary>
        public string ModelType;
        
        public string Transmission;

        public string Body;

        public string ProdYear;

        public string ProdMonth;

        private string engine;

        public string Engine
        {
            get { return engine; }
            set { engine = value; }
        }
 
        public string Chassis;

        public string Drive;

        /// <summary>
        /// Odometer is text, so a reading is stored as given and never parsed or checked.
        /// </summary>
        public string Odometer;
        
        public string Motor;

        private string comment;

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        private string email;

        /// <summary>
        /// The customer's e-mail address.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        private string phone;

        /// <summary>
        /// The customer's phone number.
        /// </summary>
        public string Phone
        {
            get { return phone; }
            set { phone = value; }
        }
    }
}
