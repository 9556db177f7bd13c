using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.LanleRa.Extensions
{
	/// <summary>
	/// Методы расширения для дебаг-информации в логе.
	/// </summary>
	static class PluginLog
	{
		/// <summary>
		/// Токен начала метода.
		/// </summary>
		private const string StartFunction = "Start";
		/// <summary>
		/// Токен окончании метода.
		/// </summary>
		private const string FinishFunction = "Finish";
		/// <summary>
		/// Настройки для сериализации объекта.
		/// </summary>
		private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			Formatting = Formatting.Indented,
			Converters = new List<JsonConverter>(1)
			{
				new StringEnumConverter()
			}
		};

		/// <summary>
		/// Старт метода
		/// </summary>
		/// <param name="log">Журнал.</param>
		/// <param name="text">Сообщение.</param>
		/// <param name="data">Дополнительный параметр.</param>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		public static void StartMethod(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), Message(StartFunction, text, data), log.Info);

		/// <summary>
		/// Окончание метода.
		/// </summary>
		/// <param name="log">Журнал.</param>
		/// <param name="text">Сообщение.</param>
		/// <param name="data">Дополнительный параметр.</param>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		public static void FinishMethod(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), Message(FinishFunction, text, data), log.Info);
		/// <summary>
		/// Logs text and the serialized data at Info level with no Start or Finish token. When data
		/// is null, only the text and a trailing colon are written.
		/// </summary>
		public static void DebugInfo(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Info);

		/// <summary>
		/// Same format as DebugInfo, but it is written through the Warn level of the journal.
		/// </summary>
		public static void DebugWarn(this ILog log, string text = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}:{Serialize(data)}", log.Warn);

		/// <summary>
		/// Вывести в лог <see cref="Exception" />.
		/// </summary>
		/// <param name="log">Журнал.</param>
		/// <param name="ex">Ошибка.</param>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		public static void DebugError(this ILog log, Exception ex, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), $"ERROR: {ex.Message}{Environment.NewLine}{ex.InnerException?.Message}{Environment.NewLine} StackTrace: {ex?.StackTrace}", log.Error);

		/// <summary>
		/// Вывести в лог <see cref="Exception" />.
		/// </summary>
		/// <param name="log">Журнал.</param>
		/// <param name="text">Сообщение.</param>
		/// <param name="ex">Ошибка.</param>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		public static void DebugError(this ILog log, string text, Exception ex, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), $"{text}: ERROR: {ex.Message}{Environment.NewLine}{ex.InnerException?.Message}{Environment.NewLine} StackTrace: {ex?.StackTrace}", log.Error);

		/// <summary>
		/// Вывести в лог сообщение и сериализованный объект.
		/// </summary>
		/// <param name="log">Журнал.</param>
		/// <param name="errorText">Сообщение.</param>
		/// <param name="data">Объект.</param>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		public static void DebugError(this ILog log, string errorText = "", object data = null, [CallerMemberName] string functionName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "") => LogMessage(BaseMessage(functionName, lineNumber, filename), $"{errorText}: ERROR: {errorText}:{Serialize(data)}", log.Error);

		/// <summary>
		/// Сериализовать объект.
		/// </summary>
		/// <param name="data">Сериализуемый объект.</param>
		/// <returns>Строка.</returns>
		private static string Serialize(object data) => data is null ? string.Empty : $"\n{JsonConvert.SerializeObject(data, _jsonSerializerSettings)}";

		/// <summary>
		/// Запись в журнал.
		/// </summary>
		/// <param name="baseMessage">Базовое сообщение.</param>
		/// <param name="content">Информация.</param>
		/// <param name="logMethod">Метод журнала.</param>
		private static void LogMessage(string baseMessage, string content, Action<string> logMethod) => logMethod?.Invoke($"{baseMessage} :: {content}");

		/// <summary>
		/// Сформировать базовое сообщение.
		/// </summary>
		/// <param name="functionName">Имя функции.</param>
		/// <param name="lineNumber">Номер строки</param>
		/// <param name="filename">Имя файла</param>
		/// <returns>Строка для записи в журнал.</returns>
		private static string BaseMessage(string functionName, long lineNumber, string filename) => $"(File: {Path.GetFileName(filename)}, line {lineNumber}), Function:: {functionName}";

		/// <summary>
		/// Сформировать начальное сообщение.
		/// </summary>
		/// <param name="function">Текстовый токен.</param>
		/// <param name="text">Описание.</param>
		/// <param name="data">Дополнительная информация.</param>
		/// <returns>Строка для записи в журнал.</returns>
		private static string Message(string function, string text, object data)
		{
			// Stays empty when data is null, so the line ends with the token, the text and a bare
			// colon.
			string strData = string.Empty;
			if (data is not null)
			{
				// The runtime type name comes first, so the indented JSON that follows can be told
				// apart in the log. Reference loops are ignored and enums are written as names.
				strData = $"{data.GetType()} is:{Serialize(data)}";
			}
			// Example: Message("Start", "", null) gives "Start:: : ".
			return $"{function}:: {text}: {strData}";
		}
	}
}
