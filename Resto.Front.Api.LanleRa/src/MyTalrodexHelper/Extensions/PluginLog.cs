/*
 * Extension methods on ILog write one-line entries prefixed with the caller's file, line and
 * member name, which the compiler fills in through the caller-info attributes. Each public method
 * builds that prefix with BaseMessage and a content string, then hands both to LogMessage along
 * with the ILog method for the chosen level. Attached data objects are serialized to JSON on a new
 * line using one shared settings instance, the only state in the class.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api;

namespace MyTalrodexHelper.Extensions
{
    static class PluginLog
    {
        private const string StartFunction = "Start";
        private const string FinishFunction = "Finish";

        /// <summary>
        /// Used by every serialization; ignoring reference loops lets object graphs with
        /// back-references serialize instead of throwing, and enums are written as names, e.g.
        /// "Closed" rather than 2.
        /// </summary>
        static readonly JsonSerializerSettings ForSending = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.None,
            Converters = { new StringEnumConverter() }
        };

        public static void StartMethod(this ILog log, string text = "", object data = null, bool ignorePassword = false, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), Message(StartFunction, text, data, ignorePassword), log.Info);
        }

        public static void FinishMethod(this ILog log, string text = "", object data = null, bool ignorePassword = false, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), Message(FinishFunction, text, data, ignorePassword), log.Info);
        }

        public static void DebugInfo(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Info);
        }

        public static void DebugWarn(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Warn);
        }

        /// <summary>
        /// The exception message, the inner exception's message and the stack trace each go on
        /// their own line; with no inner exception that line is left empty.
        /// </summary>
        public static void DebugError(this ILog log, string text, Exception ex, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}: ERROR: {ex.Message}{Environment.NewLine}{ex.InnerException?.Message}{Environment.NewLine} StackTrace: {ex?.StackTrace}", log.Error);
        }

        public static void DebugError(this ILog log, Exception ex, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"ERROR: {ex.Message}{Environment.NewLine}{ex.InnerException?.Message}{Environment.NewLine} StackTrace: {ex?.StackTrace}", log.Error);
        }

        /// <summary>
        /// errorText appears twice in the output, before and after "ERROR:".
        /// </summary>
        public static void DebugError(this ILog log, string errorText = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), $"{errorText}: ERROR: {errorText}:{Serialize(data)}", log.Error);
        }

        private static string Serialize(object data, bool ignorePassword = false)
        {
            // Null data yields an empty string, so the entry ends right after the colon.
            if (data == null)
            {
                return string.Empty;
            }

            // The JSON starts on a new line so the header line stays short.
            return "\n" + JsonConvert.SerializeObject(data, ForSending);
        }

        private static void LogMessage(string baseMessage, string content, Action<string> logMethod)
        {
            // A null delegate means nothing is logged.
            logMethod?.Invoke(baseMessage + " :: " + content);
        }

        private static string BaseMessage(string functionName, long lineNumber, string filename)
        {
            // Only the file name part of the caller's path is kept.
            return $"(File: {Path.GetFileName(filename)}, line {lineNumber}), Function:: {functionName}";
        }

        private static string Message(string function, string text, object data, bool ignorePassword = false)
        {
            string typeStr = string.Empty;

            if (data != null)
            {
                // Prefixes the runtime type's full name, e.g. data 5 gives "System.Int32 is:"
                // followed by a new line and "5".
                typeStr = $"{data.GetType()} is:{Serialize(data, ignorePassword)}";
            }

            return function + @":: " + text + @": " + typeStr;
        }
    }
}
