/*
 * Carries one typed value as event arguments; it is set only at construction because the Data
 * setter is private.
 */
using System;
namespace PldConfigurator.Shared.Models
{
    public class TEventArgs<T> : EventArgs
    {
        private T _data;

        public T Data
        {
			get
			{
				return _data;
			}
			private set
			{
				_data = value;
			}
		}

		public TEventArgs(T data)
		{
			Data = data;
		}
    }
}
