/*
 * Three log severities; Info, the first member, is the default value 0.
 */
namespace ValraRia.Model
{
    public enum LogType
    {
        Info,
        Error,
        Warning
    }
}
