/*
 * Holds one module connection choice: the interface type plus either a COM port name or an address
 * string and port. The endpoint property converts between those two fields and an IPEndPoint, and
 * XML serialization skips it, so only the plain fields are saved. Clone, Equals, the operators and
 * GetHashCode all work on these same fields.
 */
using System;
using System.Net;
using System.Xml.Serialization;

namespace IQTool
{
    /// <summary>
    /// Selects which fields == compares.
    /// </summary>
    public enum IQCommIfaceType
    {
        Comport,
        Ethernet,
    }

    /// <summary>
    /// Stores information about connecting to an IQ module
    /// </summary>
    [Serializable]
    public class IQConnection : ICloneable
    {
        /// <summary>Communication interface used to connect to module</summary>
        public IQCommIfaceType IQCommType = IQCommIfaceType.Comport;

        /// <summary>Creates an IQConnection with auto comport</summary>
        public static IQConnection NewAutoComportConnection()
        {
            return new IQConnection { IQCommType = IQCommIfaceType.Comport, Comport = "auto" };
        }

        /// <summary>COM port used to connect to module</summary>
        public string Comport = "auto";

        // the IP endpoint is stored as an address string and a port
        public string iqIP = "";
        /// <summary>
        /// The endpoint setter restores this same value when it is given null.
        /// </summary>
        public int iqPort = 10001;

        /// <summary>
        /// IP endpoint address used to connect to module over ethernet
        /// </summary>
        [XmlIgnore]
        public IPEndPoint iqIPEndPoint
        {
            get
            {
                // An empty address string means there is no endpoint, so the getter returns null;
                // IPAddress.Parse throws FormatException for text that is not an address.
                if (iqIP != "")
                    return new IPEndPoint(IPAddress.Parse(iqIP), iqPort);
                return null;
            }
            set
            {
                // Setting null resets both fields to their defaults, so the getter returns null
                // again.
                iqIP = (value == null) ? "" : value.Address.ToString();
                iqPort = (value == null) ? 10001 : value.Port;
            }
        }

        /// <summary>Returns a deep copy of the object</summary>
        public object Clone()
        {
            IQConnection copy = (IQConnection)MemberwiseClone();
            // The setter rewrites iqIP and iqPort on the copy from a newly built endpoint.
            copy.iqIPEndPoint = (iqIPEndPoint == null) ? null : new IPEndPoint(iqIPEndPoint.Address, iqIPEndPoint.Port);
            return copy;
        }

        /// <summary>Returns if this object is equal to another IQConnection object</summary>
        public override bool Equals(object obj)
        {
            // The field comparison in ==, which ignores the fields of the unused interface.
            return this == (obj as IQConnection);
        }

        /// <summary>Returns a hash code for this object</summary>
        public override int GetHashCode()
        {
            // Only the fields that == compares, so equal connections give equal codes.
            return IQCommType == IQCommIfaceType.Comport ? 127 * Comport.GetHashCode() : 263 * iqIP.GetHashCode() + 491 * iqPort.GetHashCode();
        }

        /// <summary>Returns if a is equal to b</summary>
        public static bool operator ==(IQConnection a, IQConnection b)
        {
            if (object.ReferenceEquals(a, b))
                return true;
            // Casting to object keeps these null checks from calling this operator again.
            if (((object)a == null) || ((object)b == null))
                return false;
            
            // Fields of the unused interface are ignored, so two Comport connections on "COM3" are
            // equal even if their iqIP values differ.
            return (a.IQCommType == b.IQCommType) && (((a.IQCommType == IQCommIfaceType.Comport) && (a.Comport == b.Comport)) ||
                ((a.IQCommType == IQCommIfaceType.Ethernet) && (a.iqIP == b.iqIP) && (a.iqPort == b.iqPort)));
        }

        /// <summary>Returns if a is not equal to b</summary>
        public static bool operator !=(IQConnection a, IQConnection b)
        {
            return !(a == b);
        }
    }

}
