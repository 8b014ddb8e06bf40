/*
 * Holds one driver variable for a bindable UI: a numeric value with bounds and a size byte, an
 * optional text value, and a display name and description that start out equal to the original
 * name. Each property setter stores the new value and raises PropertyChanged only when it differs
 * from the stored one. Doubles are compared with a shared tolerance, so tiny changes are ignored.
 * Equality and hashing look only at the original name, the numeric value and the text value, so
 * instances that differ in bounds, read-only flag or display texts still count as equal.
 */
using System;
using System.ComponentModel;

using PldConfigurator.Shared.Abstract;
using PldConfigurator.Shared.Constants;
using PldConfigurator.Shared.Helpers;

namespace PldConfigurator.Shared.Models
{
    public class DriverVariableData : INotifyPropertyChanged, IDeepClonable<DriverVariableData>, IEquatable<DriverVariableData>
    {
        #region Private Members
        private bool _isReadOnly;
        /// <summary>
        /// Assigned only in the constructors; no other member writes it.
        /// </summary>
        private readonly string _originalName;
        private double _value;
        private string _strValue;
        private double _minValue;
        private double _maxValue;
        private byte _qSize;
        private string _userFriendlyDescr;
        private string _userFriendlyName;
        #endregion
        #region Public Properties
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsReadonly
        {
            get => _isReadOnly;
            set {
                if (_isReadOnly != value)
                {
                    _isReadOnly = value;
                    PropertyChanged.Raise(this, nameof(IsReadonly));
                }
            }
        }

        public string OriginalName
        {
            get => _originalName; 
            private set => PropertyChanged.Raise(this, nameof(OriginalName));
        }

        public double Value
        {
            get => _value;
            set
            {
                // A new value closer to the stored one than SharedConstants.DoubleValueDifference
                // counts as no change: the old value stays and no event fires.
                if (Math.Abs(_value - value) < SharedConstants.DoubleValueDifference) return;
                _value = value;
                PropertyChanged.Raise(this, nameof(Value));
            }
        }

        public string StrValue
        {
            get => _strValue;
            set
            {
                // String inequality compares contents, and null and empty count as different, so
                // switching between them still raises the event.
                if (_strValue != value)
                {
                    _strValue = value;
                    PropertyChanged.Raise(this, nameof(StrValue));
                }
            }
        }

        public double MinValue
        {
            get => _minValue;
            set
            {
                // Uses the same tolerance rule as Value; MinValue and MaxValue are never checked
                // against each other or against Value.
                if (Math.Abs(_minValue - value) < SharedConstants.DoubleValueDifference) return;
                _minValue = value;
                PropertyChanged.Raise(this, nameof(MinValue));
            }
        }

        public double MaxValue
        {
            get => _maxValue;
            set
            {
                if (Math.Abs(_maxValue - value) < SharedConstants.DoubleValueDifference) return;
                _maxValue = value;
                PropertyChanged.Raise(this, nameof(MaxValue));
            }
        }

        public byte QSize
        {
            get => _qSize;
            set
            {
                // A byte is compared exactly, so any different value is stored and reported.
                if (_qSize == value) return;
                _qSize = value;
                PropertyChanged.Raise(this, nameof(QSize));
            }
        }

        public string UserFriendlyDescr
        {
            get => _userFriendlyDescr;
            set
            {
                if (_userFriendlyDescr != value)
                {
                    _userFriendlyDescr = value;
                    PropertyChanged.Raise(this, nameof(UserFriendlyDescr));
                }
            }
        }

        public string UserFriendlyName
        {
            get => _userFriendlyName;
            set
            {
                if (_userFriendlyName != value)
                {
                    _userFriendlyName = value;
                    PropertyChanged.Raise(this, nameof(UserFriendlyName));
                }
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Builds an unnamed numeric variable: the name, display name and description are empty
        /// strings, and the bounds and QSize are zero.
        /// </summary>
        public DriverVariableData(double value)
        {
            _originalName = string.Empty;
            _isReadOnly = false;
            _value = value;
            _minValue = 0.0;
            _maxValue = 0.0;
            _qSize = 0;
            _strValue = string.Empty;
            // The display name and description default to the original name, so a UI shows the raw
            // name until they are set.
            _userFriendlyName = _originalName;
            _userFriendlyDescr = _originalName;
        }

        /// <summary>
        /// Builds a named variable whose numbers are all zero and whose text value is empty.
        /// </summary>
        public DriverVariableData(string originalName)
        {
            _originalName = originalName;
            _isReadOnly = false;
            _value = 0.0;
            _minValue = 0.0;
            _maxValue = 0.0;
            _qSize = 0;
            _strValue = string.Empty;
            _userFriendlyName = _originalName;
            _userFriendlyDescr = _originalName;
        }

        public DriverVariableData(double value, double minValue, double maxValue, byte qSize)
        {
            _originalName = string.Empty;
            _isReadOnly = false;
            _value = value;
            _minValue = minValue;
            _maxValue = maxValue;
            _qSize = qSize;
            _strValue = string.Empty;
            _userFriendlyName = _originalName;
            _userFriendlyDescr = _originalName;
        }

        public DriverVariableData(string originalName, bool isReadonly, double value, double minValue, double maxValue,
            byte qSize)
        {
            _originalName = originalName;
            _isReadOnly = isReadonly;
            _value = value;
            _minValue = minValue;
            _maxValue = maxValue;
            _qSize = qSize;
            _strValue = string.Empty;
            _userFriendlyName = _originalName;
            _userFriendlyDescr = _originalName;
        }

        public DriverVariableData(string originalName, string strValue)
        {
            _originalName = originalName;
            _isReadOnly = false;
            // The chained assignment sets Value and MinValue to 0, then MaxValue copies Value, so
            // all three are 0.
            _value = _minValue = 0.0;
            _maxValue = _value;
            _qSize = 0;
            _strValue = strValue;
            _userFriendlyName = _originalName;
            _userFriendlyDescr = _originalName;
        }

        /// <summary>
        /// Copies every field one by one; the PropertyChanged handlers are not copied, so a clone
        /// starts with no subscribers.
        /// </summary>
        private DriverVariableData(DriverVariableData instance)
        {
            _originalName = instance._originalName;
            _isReadOnly = instance._isReadOnly;
            _value = instance._value;
            _strValue = instance._strValue;
            _minValue = instance._minValue;
            _maxValue = instance._maxValue;
            _qSize = instance._qSize;
            _userFriendlyName = instance._userFriendlyName;
            _userFriendlyDescr = instance._userFriendlyDescr;
        }
        #endregion

        #region Public Methods
        public override string ToString()
        {
            // A non-empty text value takes precedence. For example, StrValue "abc" gives "Value
            // (String):abc". With no text, a read-only variable named Speed with value 2.5 gives
            // "Name:Speed, READONLY, Value (Converted)::2.5".
            return !string.IsNullOrEmpty(_strValue)
                ? $"Value (String):{_strValue}"
                : $"Name:{_originalName}{(_isReadOnly ? ", READONLY" : string.Empty)}, Value (Converted)::{_value}";
        }

        /// <summary>
        /// The as cast yields null for any other type, which the typed Equals turns into false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as DriverVariableData);

        /// <summary>
        /// Hashing only the name is consistent with Equals, because equal instances must have the
        /// same original name.
        /// </summary>
        public override int GetHashCode() => _originalName.GetHashCode();

        public bool Equals(DriverVariableData other)
        {
            if (other == null) return false;
            // Values are equal when they lie within the shared tolerance, while names and text
            // values must match exactly.
            return Math.Abs(other._value - _value) < SharedConstants.DoubleValueDifference &&
                   other._originalName == _originalName &&
                   other._strValue == _strValue;
        }

        /// <summary>
        /// All fields are value types or immutable strings, so the field-by-field copy gives a
        /// clone that can change without affecting the source.
        /// </summary>
        public DriverVariableData DeepClone() => new DriverVariableData(this);
        #endregion
    }
}
