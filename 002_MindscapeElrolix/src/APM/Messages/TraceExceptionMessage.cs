/*
 * Names an exception by numeric id and class name.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceExceptionMessage
{
    public int Id { get; set; }
    public string ClassName { get; set; }
}
