/*
 * Describes one method file: its full name, the per-device method data taken from it, and open and
 * error flags with a message. The constructor starts it closed, without error and with no devices.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class MethodFileInfo
    {
        public MethodFileInfo()
        {
            FullMethodFileName = string.Empty;
            IsOpen = false;
            IsError = false;
            ErrorMessage = string.Empty;

            Devices = new List<DeviceItemBase>();
        }

        public string FullMethodFileName { get; set; }
        /// <summary>
        /// The private setter fixes the list reference, so callers fill the list instead of
        /// replacing it.
        /// </summary>
        public List<DeviceItemBase> Devices { get; private set; }
        public bool IsOpen { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
       
    }
}
