using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Convenience class to represent a single log message
	/// </summary>
	public class LogMessage
	{
		/// <summary>
		/// Module image from which the message was written.
		/// </summary>
		public string Image { get; set; }
		/// <summary>
		/// Emitted only by ToJson, not by ToString.
		/// </summary>
		public string ServerName { get; set; }

		/// <summary>
		/// Assembly which the message was written from.  Supplied by the ILogger
		/// </summary>
		public string Assembly { get; set; }

		/// <summary>
		/// Class which the message was written from.  Supplied by the ILogger
		/// </summary>
		public string Class { get; set; }

		/// <summary>
		/// Optional override for a prefix.  Overrides the defined LogManager prefix, if one exists.
		/// </summary>
		public string Prefix { get; set; }

		/// <summary>
		/// Optional override for a context.  Overrides the defined LogManager context, if one exists.
		/// </summary>
		public string Context { get; set; }

		/// <summary>
		/// Raw message logged without transformations.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Severity at which the message was logged.
		/// </summary>
		public TraceEventType Severity { get; set; }

		/// <summary>
		/// ThreadId where this event was logged.
		/// </summary>
		public int ThreadId { get; set; }

		/// <summary>
		/// Application context variables
		/// </summary>
		public NameValueCollection ApplicationContext { get; set; }

		/// <summary>
		/// Thread context variables
		/// </summary>
		public NameValueCollection ThreadContext { get; set; }

		/// <summary>
		/// Call context variables
		/// </summary>
		public NameValueCollection CallContext { get; set; }

		/// <summary>
		/// Class context variables
		/// </summary>
		public NameValueCollection ClassContext { get; set; }

		/// <summary>
		/// Method context variables
		/// </summary>
		public NameValueCollection MethodContext { get; set; }
		
		/// <summary>
		/// Flow context variables
		/// </summary>
		public NameValueCollection FlowContext { get; set; }

		/// <summary>
		/// Get the current time in UTC as a string
		/// </summary>
		/// <returns></returns>
		public string GetTimeStamp()
		{
			// Taken when formatted, not when the message was created, so ToString and ToJson on
			// the same message can differ. UTC with milliseconds and a literal Z.
			return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffZ"); // Return the current time for the log's time stamp
		}

		/// <summary>
		/// Return the string version of this message
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// The delimiter carries over between groups, e.g. method a=1 and flow b=2 render " {a:
			// 1 } {, b: 2 }".
			StringBuilder methodContextString = new StringBuilder();
			string methodDelimiter = "";
			if (MethodContext != null && MethodContext.AllKeys.Length > 0)
			{
				methodContextString.Append(" {");
				foreach (string key in MethodContext.AllKeys)
				{
					methodContextString.Append(methodDelimiter);
					methodContextString.Append(key);
					methodContextString.Append(": ");
					methodContextString.Append(MethodContext[key]);

					methodDelimiter = ", ";
				}
				methodContextString.Append(" }");
			}

			if (FlowContext?.AllKeys.Length > 0)
			{
				methodContextString.Append(" {");
				foreach (string key in FlowContext.AllKeys)
				{
					methodContextString.Append(methodDelimiter);
					methodContextString.Append(key);
					methodContextString.Append(": ");
					methodContextString.Append(FlowContext[key]);

					methodDelimiter = ", ";
				}
				methodContextString.Append(" }");
			}

			// Fields in order: time;severity;assembly;class;thread;message;contexts. Prefix,
			// Context, Image, ServerName and the other collections are left out.
			return string.Format("{0};{1};{2};{3};{4};{5};{6}", GetTimeStamp(), Severity, Assembly, Class, ThreadId, Message, methodContextString); // Write the message
		}

		public string ToJson() => ToJson(null);

		/// <summary>
		/// Extra fields come first. The writer does not check duplicates, so a key matching a later
		/// field or context key appears twice.
		/// </summary>
		public string ToJson(Dictionary<string, string> addtlFields)
		{
			StringBuilder sb = new StringBuilder();

			using (StringWriter sw = new StringWriter(sb))
			{
				using (JsonTextWriter jsonWriter = new JsonTextWriter(sw))
				{
					jsonWriter.WriteStartObject();

					if (addtlFields != null)
					{
						foreach(KeyValuePair<string, string> kv in addtlFields)
						{
							jsonWriter.WritePropertyName(kv.Key);
							jsonWriter.WriteValue(kv.Value);
						}
					}

					jsonWriter.WritePropertyName("Severity");
					jsonWriter.WriteValue(Severity.ToString());

					jsonWriter.WritePropertyName("ServerTime");
					jsonWriter.WriteValue(GetTimeStamp());

					jsonWriter.WritePropertyName("ThreadId");
					// Written as a string, not a JSON number.
					jsonWriter.WriteValue(ThreadId.ToString());

					if (!string.IsNullOrEmpty(Image))
					{
						jsonWriter.WritePropertyName("Image");
						jsonWriter.WriteValue(Image);
					}

					if (!string.IsNullOrEmpty(ServerName))
					{
						jsonWriter.WritePropertyName("ServerName");
						jsonWriter.WriteValue(ServerName);
					}

					if (!string.IsNullOrEmpty(Assembly))
					{
						jsonWriter.WritePropertyName("Assembly");
						jsonWriter.WriteValue(Assembly);
					}
					if (!string.IsNullOrEmpty(Class))
					{
						jsonWriter.WritePropertyName("Class");
						jsonWriter.WriteValue(Class);
					}
					if (!string.IsNullOrEmpty(Prefix))
					{
						jsonWriter.WritePropertyName("Prefix");
						jsonWriter.WriteValue(Prefix);
					}
					if (!string.IsNullOrEmpty(Context))
					{
						jsonWriter.WritePropertyName("Context");
						jsonWriter.WriteValue(Context);
					}

					// All collections are flattened into top-level properties with no grouping, in
					// this order.
					WriteToJson(jsonWriter, ApplicationContext);
					WriteToJson(jsonWriter, ThreadContext);
					WriteToJson(jsonWriter, CallContext);
					WriteToJson(jsonWriter, ClassContext);
					WriteToJson(jsonWriter, MethodContext);
					WriteToJson(jsonWriter, FlowContext);

					if (!string.IsNullOrEmpty(Message))
					{
						jsonWriter.WritePropertyName("Message");
						jsonWriter.WriteValue(Message);
					}

					jsonWriter.WriteEndObject();
				}
			}

			return sb.ToString();
		}

		private void WriteToJson(JsonWriter jsonWriter, NameValueCollection nameValueCollection)
		{
			if (nameValueCollection != null)
			{
				// Enumerating yields keys. A key holding several values is written as one
				// comma-joined string.
				foreach(string key in nameValueCollection)
				{
					jsonWriter.WritePropertyName(key);
					jsonWriter.WriteValue(nameValueCollection[key]);
				}
			}
		}
	}
}
