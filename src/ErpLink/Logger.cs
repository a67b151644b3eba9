using log4net;

namespace Selletec.ErpLink
{
    public static class Logger
    {
        public static ILog Get<T>() => LogManager.GetLogger(typeof(T));
    }

    /// <summary>
    /// An importer or exporter that the program opens before its work and closes after it.
    /// </summary>
    public interface ISession
    {
        void Open();
        void Close();
    }
}
