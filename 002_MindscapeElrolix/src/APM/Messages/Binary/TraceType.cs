namespace Mindscape.Elrolix.APM.Messages.Binary
{
  /// <summary>
  /// The first header byte of a trace details payload; the readers take 1 as an HTTP trace.
  /// </summary>
  public enum TraceType : byte
  {
    Action = 0,
    Http = 1
  }
}
