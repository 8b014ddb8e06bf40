using System.Collections.Generic;
using PldConfigurator.Shared.Enums;

namespace PldConfigurator.Shared.Models
{
    /// <summary>
    /// Model class to hold driver status (and for future setup) troughout the driver and UI lives.
    /// </summary>
    public class DriverData
    {
        #region Private Members

        private UpdatedData _updatedFlags;
        /// <summary>
        /// Readonly only fixes which dictionary is held; its entries can still be changed through
        /// the property.
        /// </summary>
        private readonly Dictionary<DriverVariableKey, DriverVariableData> _driverVariables;
        private readonly Dictionary<PLDGraphDataType, double> _driverGraphData;

        #endregion

        #region Properties

        /// <summary>
        /// Indicator flags for what is new data.
        /// </summary>
        public UpdatedData UpdatedFlags
        {
            get { return _updatedFlags; }
            // Flags are replaced whole; a caller adding a flag must combine it with the current
            // value itself.
            set { _updatedFlags = value; }
        }
        
        /// <summary>
        /// Variables. This is where we store all get / set variables. Refer to define VariableKeys.
        /// </summary>
        public Dictionary<DriverVariableKey, DriverVariableData> DriverVariables
        {
            get { return _driverVariables; }
        }

        /// <summary>
        /// The data for the graph
        /// </summary>
        public Dictionary<PLDGraphDataType, double> DriverGraphData
        {
            get { return _driverGraphData; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Simple constructor
        /// </summary>
        public DriverData()
        {
            // The parameterless form starts with no flags and two empty dictionaries, so both
            // collections are always non-null.
            _updatedFlags = UpdatedData.None;
            _driverVariables = new Dictionary<DriverVariableKey, DriverVariableData>();
            _driverGraphData = new Dictionary<PLDGraphDataType, double>();
        }

        /// <summary>
        /// Simple constructor
        /// </summary>
        public DriverData(UpdatedData flags)
        {
            _updatedFlags = flags;
            _driverVariables = new Dictionary<DriverVariableKey, DriverVariableData>();
            _driverGraphData = new Dictionary<PLDGraphDataType, double>();
        }

        /// <summary>
        /// Constructor that does not initialize dictionary
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="flags"></param>
        public DriverData(Dictionary<DriverVariableKey, DriverVariableData> variables, UpdatedData flags)
        {
            _updatedFlags = flags;
            // The caller's dictionary is kept by reference, not copied; later changes by either
            // side are seen by both.
            _driverVariables = variables;
            // Graph data stays null with this constructor, so readers must null-check
            // DriverGraphData before indexing or enumerating it.
            _driverGraphData = null;
        }

        /// <summary>
        /// Constructor that does not initialize dictionary
        /// </summary>
        /// <param name="graphData"></param>
        /// <param name="flags"></param>
        public DriverData(Dictionary<PLDGraphDataType, double> graphData, UpdatedData flags)
        {
            _updatedFlags = flags;
            _driverGraphData = graphData;
            // Variables stay null with this constructor; code reading DriverVariables has to
            // expect that.
            _driverVariables = null;
        }
        #endregion

    }
}
