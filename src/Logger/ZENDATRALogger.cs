using System.Text;
using System.Text.RegularExpressions;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger
{
    // The plug-in's debug file logger: one CSV line (UTC timestamp, message) per message under App_Data, only when debug is on.
    public class ZENDATRALogger
    {
        private const string FileName = "PayPalFastlaneCheckout-debug.csv";
        private static readonly SemaphoreSlim _lock = new(1, 1);
        private static string _path;
        private readonly bool _showDebugInfo;

        public ZENDATRALogger(bool showDebugInfo)
        {
            _showDebugInfo = showDebugInfo;
        }

        private static string FilePath => _path ??= EngineContext.Current.Resolve<INopFileProvider>()
            .MapPath("~/App_Data/PayPalFastlaneCheckout/" + FileName);

        public string GetFileName() => FileName;

        public Task Debug(string message) => LogMessageAsync(message);

        public async Task LogMessageAsync(string message)
        {
            if (!_showDebugInfo || string.IsNullOrEmpty(message))
                return;

            // One message = one line: newlines collapse to a space; quotes double as CSV wants.
            var text = Regex.Replace(message, @"\s*[\r\n]+\s*", " ").Replace("\"", "\"\"");
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff},\"{text}\"{Environment.NewLine}";
            await _lock.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                await File.AppendAllTextAsync(FilePath, line, Encoding.UTF8);
            }
            finally
            {
                _lock.Release();
            }
        }

        public void ClearLogFile()
        {
            _lock.Wait();
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            finally
            {
                _lock.Release();
            }
        }

        // The log's content, or null when there is no file or it is empty.
        public async Task<byte[]> ReadAllBytesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!File.Exists(FilePath))
                    return null;
                var bytes = await File.ReadAllBytesAsync(FilePath);
                return bytes.Length == 0 ? null : bytes;
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
