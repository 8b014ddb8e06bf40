using PldConfigurator.Shared.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System;
namespace PldConfigurator.Shared.Models
{
    /// <summary>
    /// Controller profile holding a preset of variable values, raising PropertyChanged only when
    /// the whole Preset is replaced.
    /// </summary>
    public class PIControllerProfile : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler _propertyChanged;
        private ObservableDictionary<DriverVariableKey, DriverVariableData> _preset;

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free subscribe: retries the combine until no other thread changed the handler
            // list in between.
            add
            {
                PropertyChangedEventHandler propertyChangedEventHandler = _propertyChanged;
                PropertyChangedEventHandler propertyChangedEventHandler2;
                do
                {
                    propertyChangedEventHandler2 = propertyChangedEventHandler;
                    PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Combine(propertyChangedEventHandler2, value);
                    propertyChangedEventHandler = Interlocked.CompareExchange(ref _propertyChanged, value2, propertyChangedEventHandler2);
                }
                while (propertyChangedEventHandler != propertyChangedEventHandler2);
            }
            remove
            {
                PropertyChangedEventHandler propertyChangedEventHandler = _propertyChanged;
                PropertyChangedEventHandler propertyChangedEventHandler2;
                do
                {
                    propertyChangedEventHandler2 = propertyChangedEventHandler;
                    PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Remove(propertyChangedEventHandler2, value);
                    propertyChangedEventHandler = Interlocked.CompareExchange(ref _propertyChanged, value2, propertyChangedEventHandler2);
                }
                while (propertyChangedEventHandler != propertyChangedEventHandler2);
            }
        }

        protected void RaisePropertyChanged(string property)
        {
            // Reads the field twice; a concurrent unsubscribe between the check and the call can
            // leave it null.
            if (_propertyChanged != null)
            {
				_propertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public ObservableDictionary<DriverVariableKey, DriverVariableData> Preset
        {
			get
			{
				return _preset;
			}
			set
			{
				// Reference comparison, so assigning the same instance raises nothing, even if its
				// contents changed.
				if ((object)_preset != (object)value)
				{
					_preset = value;
					RaisePropertyChanged(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(958));
				}
			}
		}

		public PIControllerProfile()
		{
			_preset = new ObservableDictionary<DriverVariableKey, DriverVariableData>();
		}

		public PIControllerProfile(ObservableDictionary<DriverVariableKey, DriverVariableData> preset)
		{
			// Keeps the given instance itself, so later edits by the caller show up in this
			// profile.
			_preset = preset;
		}

		public PIControllerProfile(IDictionary<DriverVariableKey, DriverVariableData> preset)
		{
			// Wraps the given entries in a new ObservableDictionary.
			_preset = new ObservableDictionary<DriverVariableKey, DriverVariableData>(preset);
		}
    }
}
