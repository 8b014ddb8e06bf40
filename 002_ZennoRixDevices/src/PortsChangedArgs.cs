/*
 * Event data holding the kind of port change and the affected port names, both fixed at
 * construction.
 */
using System;

namespace ZennoRix.Devices
{
	public class PortsChangedArgs : EventArgs
	{
		private readonly EventType eventType;
		private readonly string[] serialPorts;

		public PortsChangedArgs(EventType eventType, string[] serialPorts)
		{
			this.eventType = eventType;
			this.serialPorts = serialPorts;
		}

		public string[] SerialPorts => this.serialPorts;

		public EventType EventType => this.eventType;
	}
}
