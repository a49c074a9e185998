using System;
using System.Linq.Expressions;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// Information about FOB firmware.
    /// </summary>
    public class FirmwareInfo
    {
        /// <summary>
        /// A plain mutable holder. No validation is done on the path or the address.
        /// </summary>
        private Int32 _id;
        private string _firmwarePath;
        private Int32 _startAddress;

        /// <summary>
        /// Creates a new instance of FirmwareInfo.
        /// </summary>
        /// <param name="id">Unique identifier</param>
        /// <param name="filePath">Relative path to firmware file</param>
        /// <param name="startAddress">Starting address in fob</param>
        public FirmwareInfo(Int32 id, string filePath, Int32 startAddress)
        {
            _id = id;
            _firmwarePath = filePath;
            _startAddress = startAddress;
        }

        /// <summary>
        /// Gets the unique identifier for this firmware.
        /// </summary>
        public Int32 ID { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Gets the path of firmware file.
        /// </summary>
        public string FilePath { get { return _firmwarePath; } set { _firmwarePath = value; } }

        /// <summary>
        /// Gets the starting address of the firmware in fob.
        /// </summary>
        public Int32 StartAddress { get { return _startAddress; } set { _startAddress = value; } }

        /// <summary>
        /// Returns the name of the firmware file.
        /// </summary>
        /// <returns>Name of firmware file.</returns>
        public override string ToString()
        {
            // The path is shown as is and may be null.
            return _firmwarePath;
        }
    }
}
