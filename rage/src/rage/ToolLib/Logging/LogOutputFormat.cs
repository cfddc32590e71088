/*
 * Names the two log output formats, plain text and XML.
 */
namespace rage.ToolLib.Logging
{
    public enum LogOutputFormat
    {
        Text,
        Xml
    }
}
