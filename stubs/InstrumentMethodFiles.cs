// Small replacement of the instrument method file library (BrimerelFisher.CommonCore.Data). It reads
// and writes method files in a plain JSON format of its own: a marker, then the devices by name,
// each with its method text and its named byte streams (base64), for example
// {"InstrumentMethodFormat":1,"Devices":{"MS":{"MethodText":"...","Streams":{"Tune":"AQI="}}}}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrimerelFisher.CommonCore.Data.Interfaces;
using Newtonsoft.Json;

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    public interface IFileError
    {
        string ErrorMessage { get; }
    }

    /// <summary>
    /// One device method of a read method file.
    /// </summary>
    public interface IInstrumentMethodDataAccess
    {
        string MethodText { get; }
        IReadOnlyDictionary<string, byte[]> StreamBytes { get; }
    }

    public interface IInstrumentMethodFileAccess
    {
        bool IsOpen { get; }
        bool IsError { get; }
        IFileError FileError { get; }
        IReadOnlyDictionary<string, IInstrumentMethodDataAccess> Devices { get; }
    }

    /// <summary>
    /// One device method to be written.
    /// </summary>
    public interface IDeviceMethod
    {
        string MethodText { get; set; }
        IDictionary<string, byte[]> GetStreamBytes();
    }

    public interface IInstrumentMethodWriter
    {
        bool HasError { get; }
        string ErrorMessage { get; }
        IDictionary<string, IDeviceMethod> GetDevices();
        bool SaveAs(string fileName);
    }
}

namespace BrimerelFisher.CommonCore.Data.Business
{
    public static class InstrumentMethodReaderFactory
    {
        /// <summary>
        /// Reads a method file; a file that is not one reads as not open, in error, with a message.
        /// </summary>
        public static IInstrumentMethodFileAccess ReadFile(string fileName)
        {
            try
            {
                var methodFile = JsonConvert.DeserializeObject<MethodFile>(File.ReadAllText(fileName));
                if (methodFile?.InstrumentMethodFormat != MethodFile.CurrentFormat || methodFile.Devices == null)
                {
                    return new MethodFileAccess($"{fileName} is not an instrument method file");
                }

                return new MethodFileAccess(methodFile.Devices.ToDictionary(device => device.Key, device => (IInstrumentMethodDataAccess)device.Value));
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                return new MethodFileAccess($"{fileName} is not a readable instrument method file: {e.Message}");
            }
        }
    }

    public static class InstrumentMethodWriterFactory
    {
        public static IInstrumentMethodWriter CreateInstrumentMethodWriter()
        {
            return new MethodWriter();
        }
    }

    public static class DeviceMethodFactory
    {
        /// <summary>
        /// A device method with the given text, blank for null, and no streams.
        /// </summary>
        public static IDeviceMethod CreateDeviceMethod(string methodText)
        {
            return new DeviceMethod { MethodText = methodText ?? string.Empty };
        }
    }

    internal sealed class MethodFile
    {
        public const int CurrentFormat = 1;

        public int InstrumentMethodFormat { get; set; }
        public Dictionary<string, DeviceMethod> Devices { get; set; }
    }

    internal sealed class DeviceMethod : IDeviceMethod, IInstrumentMethodDataAccess
    {
        public string MethodText { get; set; } = string.Empty;
        public Dictionary<string, byte[]> Streams { get; set; } = new Dictionary<string, byte[]>();

        IReadOnlyDictionary<string, byte[]> IInstrumentMethodDataAccess.StreamBytes => Streams;

        public IDictionary<string, byte[]> GetStreamBytes()
        {
            return Streams;
        }
    }

    internal sealed class FileError : IFileError
    {
        public string ErrorMessage { get; set; } = string.Empty;
    }

    internal sealed class MethodFileAccess : IInstrumentMethodFileAccess
    {
        public MethodFileAccess(Dictionary<string, IInstrumentMethodDataAccess> devices)
        {
            IsOpen = true;
            Devices = devices;
        }

        public MethodFileAccess(string errorMessage)
        {
            IsError = true;
            FileError.ErrorMessage = errorMessage;
        }

        public bool IsOpen { get; }
        public bool IsError { get; }
        public FileError FileError { get; } = new FileError();
        IFileError IInstrumentMethodFileAccess.FileError => FileError;
        public IReadOnlyDictionary<string, IInstrumentMethodDataAccess> Devices { get; } = new Dictionary<string, IInstrumentMethodDataAccess>();
    }

    internal sealed class MethodWriter : IInstrumentMethodWriter
    {
        private readonly Dictionary<string, IDeviceMethod> _devices = new Dictionary<string, IDeviceMethod>();

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public string ErrorMessage { get; private set; } = string.Empty;

        public IDictionary<string, IDeviceMethod> GetDevices()
        {
            return _devices;
        }

        /// <summary>
        /// Writes the devices, replacing an existing file even when it is read-only.
        /// </summary>
        public bool SaveAs(string fileName)
        {
            try
            {
                var methodFile = new MethodFile
                {
                    InstrumentMethodFormat = MethodFile.CurrentFormat,
                    Devices = _devices.ToDictionary(device => device.Key, device => new DeviceMethod
                    {
                        MethodText = device.Value.MethodText ?? string.Empty,
                        Streams = new Dictionary<string, byte[]>(device.Value.GetStreamBytes())
                    })
                };
                if (File.Exists(fileName))
                {
                    File.SetAttributes(fileName, FileAttributes.Normal);
                }

                File.WriteAllText(fileName, JsonConvert.SerializeObject(methodFile, Formatting.Indented));
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                ErrorMessage = $"{fileName} could not be written: {e.Message}";
                return false;
            }
        }
    }
}
