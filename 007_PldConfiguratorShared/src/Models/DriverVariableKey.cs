/*
 * Identifies a driver variable by its type and index, with value equality so keys with equal
 * fields match in dictionaries; DeepClone copies both fields into a new key through the private
 * copy constructor.
 */
using PldConfigurator.Shared.Abstract;
using PldConfigurator.Shared.Enums;
using System;
namespace PldConfigurator.Shared.Models
{
    public class DriverVariableKey : IDeepClonable<DriverVariableKey>, IEquatable<DriverVariableKey>
    {
        private DriverVariableType _type;
        private int _index;

        public DriverVariableType Type
        {
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

        public int Index
        {
			get
			{
				return _index;
			}
			set
			{
				_index = value;
			}
		}

		public DriverVariableKey(DriverVariableType type, int index)
		{
			_type = type;
			_index = index;
		}

		private DriverVariableKey(DriverVariableKey instance)
		{
			_type = instance._type;
			_index = instance._index;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DriverVariableKey);
		}

		/// <summary>
		/// XOR of both field hashes keeps equal keys hashing alike; because Type and Index are
		/// settable, changing a key already stored in a dictionary leaves it filed under its old
		/// hash.
		/// </summary>
		public override int GetHashCode()
		{
			return _type.GetHashCode() ^ _index.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(942), _type, _index);
		}

		/// <summary>
		/// A null argument, or a non-key object turned into null by the object overload, yields
		/// false.
		/// </summary>
		public bool Equals(DriverVariableKey other)
		{
			return other != null && other._type == _type && other._index == _index;
		}

		public DriverVariableKey DeepClone()
		{
			return new DriverVariableKey(this);
		}
	}
}
