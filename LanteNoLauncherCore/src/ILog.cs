/*
 * Three-level logging sink; an error may also carry an exception.
 */
namespace LanteNo.Launcher.Core;

public interface ILog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
