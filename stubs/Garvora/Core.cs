// Stand-in for the maker's Garvora.Core (log and brand configuration): only the members RenneLix calls.
using System.IO;

namespace Garvora.Core.Support
{
    /// <summary>The app's log.</summary>
    public interface ICoreLog
    {
        void Info(string tag, string message);
        void Warn(string tag, string message, Exception? error = null);
    }

    /// <summary>Writes each line to the console and appends it to one log file.</summary>
    public sealed class FileCoreLog : ICoreLog
    {
        private readonly string? _file;
        private readonly object _lock = new();

        public FileCoreLog(string? file)
        {
            _file = file;
            if (file != null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        }

        public void Info(string tag, string message) => Write("I", tag, message);

        public void Warn(string tag, string message, Exception? error = null) =>
            Write("W", tag, error == null ? message : message + " | " + error);

        private void Write(string level, string tag, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{tag}] {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                if (_file == null) return;
                try { File.AppendAllText(_file, line + Environment.NewLine); } catch (IOException) { }
            }
        }
    }
}

namespace Garvora.Core.Config
{
    /// <summary>What the account service tells about the brand: where its API lives.</summary>
    public sealed record BrandInfo(string ApiBase);
}
