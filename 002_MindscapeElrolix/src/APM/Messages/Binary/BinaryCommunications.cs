using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Converters;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
  public interface ISerializableBundle
  {
    string? ApiKey { get; }
    byte[] ToBytes();
  }

  public interface IRuntimeDetails
  {
    Version RuntimeVersion { get; }
  }
  
  /// <summary>
  /// Stored as a byte. The values sit on the wire, so existing numbers must not change.
  /// </summary>
  public enum ProcessType : byte
  {
    /// <summary>
    /// Running as part of the IIS process
    /// </summary>
    IIS = 0,
    /// <summary>
    /// Running as a Windows Service
    /// </summary>
    WindowsService = 1,
    /// <summary>
    /// Running as a normal process (some other type of process)
    /// </summary>
    Standalone = 2,
    /// <summary>
    /// Running as part of an ASP.NET Core app
    /// </summary>
    DotNetCore = 3,
    IISExpress = 4,
    Ruby = 5,
    NodeJS = 6,
    OwinHost = 7,
    /// <summary>
    /// Values 8 to 98 are not defined.
    /// </summary>
    Fallback = 99,
    /// <summary>
    /// As yet the process type has not been defined
    /// </summary>
    Undefined = 255
  }

  /// <summary>
  /// Byte-sized. Zero means not yet known.
  /// </summary>
  public enum LanguageType : byte
  {
    Undefined = 0,
    DotNet = 1,
    DotNetCore = 2,
    Ruby = 3,
    NodeJS = 4,
    Java = 5
  }
}
