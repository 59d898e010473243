/*
 * Object graph serialized to plcgroup.json: device endpoints in list order, and variables that
 * refer to a device by its position in Devices and carry area, address, type, scale and owner
 * names.
 */
using System;
using System.Collections.Generic;

namespace Autogen_WS
{
    public class PLCGroup
    {
        public List<PLCDevice> Devices = new List<PLCDevice>();
        public List<PLCVariable> Variables = new List<PLCVariable>();

        public class PLCDevice
        {
            public string EP;
        }

        public class PLCVariable
        {
            public int DeviceIndex;
            public string Mode;
            public int Addr;
            public string Type;
            public double Scale;
            public string OwnerName;
            public string PropertyName;
        }
    }
}
