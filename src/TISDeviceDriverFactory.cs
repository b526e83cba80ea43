/*
 * Hands the host the single driver instance, so every call returns the same object after clearing
 * its shared last-error code and message.
 */
namespace NeuroCheckPlugin
{
    using System;
    using NeuroCheck.BaseTypes.DeviceDriver;

    [NcDeviceDriverFactory]
    internal class TISDeviceDriverFactory
    {
        public TISDeviceDriver CreateInstance()
        {
            try
            {
                // The first access runs the driver's static constructor, which enumerates the
                // connected cameras.
                return TISDeviceDriver.CreateInstance();
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
    }
}
