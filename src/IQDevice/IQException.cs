/*
 * Defines an exception whose message gets a device prefix and closing period.
 */
using System;

namespace IQDevice
{
  public class IQException: Exception
  {
    public IQException()
    {}
    public IQException(string message)
      : base("IQDevice - " + message + ".")
    {}
  }
}
