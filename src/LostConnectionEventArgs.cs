/*
 * Carries the name of the device whose connection could not be recovered.
 */
using System;

namespace NeuroCheckPlugin
{
    public class LostConnectionEventArgs : EventArgs
    {
        public string DeviceName { get; set; }

        public LostConnectionEventArgs(string name)
        {
            DeviceName = name;
        }
    }
}
