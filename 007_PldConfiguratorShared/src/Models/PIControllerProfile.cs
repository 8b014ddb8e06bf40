/*
 * Holds a preset that maps driver variable keys to their data in an ObservableDictionary, and
 * reports replacement of the whole dictionary through PropertyChanged. Handlers are added and
 * removed with a lock-free compare-and-swap loop. The Preset setter raises the event only when a
 * different instance is assigned; this class raises nothing for edits made inside the dictionary.
 */
using PldConfigurator.Shared.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System;
namespace PldConfigurator.Shared.Models
{
    public class PIControllerProfile : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler _propertyChanged;
        private ObservableDictionary<DriverVariableKey, DriverVariableData> _preset;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Retries until no other thread replaced the delegate between the read and
                // CompareExchange, rebuilding the combined delegate from the latest value on each
                // pass.
                PropertyChangedEventHandler handler = _propertyChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
                    handler = Interlocked.CompareExchange(ref _propertyChanged, updated, expected);
                }
                while (handler != expected);
            }
            remove
            {
                PropertyChangedEventHandler handler = _propertyChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
                    handler = Interlocked.CompareExchange(ref _propertyChanged, updated, expected);
                }
                while (handler != expected);
            }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, with this profile as sender.
        /// </summary>
        protected void RaisePropertyChanged(string property)
        {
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
				// This is a reference comparison, so reassigning the same instance raises nothing,
				// while assigning null is accepted and raises the event.
				if (_preset != value)
				{
					_preset = value;
					RaisePropertyChanged(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(958));
				}
			}
		}

		public PIControllerProfile()
		{
			// Starts with an empty preset, so Preset is non-null until null is assigned or passed
			// in.
			_preset = new ObservableDictionary<DriverVariableKey, DriverVariableData>();
		}

		/// <summary>
		/// Stores the caller's instance itself, so edits made through either reference are seen by
		/// both.
		/// </summary>
		public PIControllerProfile(ObservableDictionary<DriverVariableKey, DriverVariableData> preset)
		{
			_preset = preset;
		}

		/// <summary>
		/// Wraps the given entries in a new ObservableDictionary instead of storing the passed
		/// object.
		/// </summary>
		public PIControllerProfile(IDictionary<DriverVariableKey, DriverVariableData> preset)
		{
			_preset = new ObservableDictionary<DriverVariableKey, DriverVariableData>(preset);
		}
    }
}
