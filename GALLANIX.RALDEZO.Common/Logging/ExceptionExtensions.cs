using Contextually;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Logging helper for outputting extended Exception info
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Only properties and Data entries of these simple types are printed. Object-valued
        /// members such as InnerException or TargetSite are skipped, and inner exceptions are
        /// printed separately. The nullable entries only matter for property types, because a boxed
        /// Data value reports its underlying type.
        /// </summary>
        private static HashSet<Type> SupportedPropertyTypesToPrint = new HashSet<Type>
            {
                typeof(Boolean),
                typeof(Boolean?),
                typeof(SByte),
                typeof(SByte?),
                typeof(Byte),
                typeof(Byte?),
                typeof(Int16),
                typeof(Int16?),
                typeof(UInt16),
                typeof(UInt16?),
                typeof(Int32),
                typeof(Int32?),
                typeof(UInt32),
                typeof(UInt32?),
                typeof(Int64),
                typeof(Int64?),
                typeof(UInt64),
                typeof(UInt64?),
                typeof(Single),
                typeof(Single?),
                typeof(Double),
                typeof(Double?),
                typeof(Decimal),
                typeof(Decimal?),
                typeof(TimeSpan),
                typeof(TimeSpan?),
                typeof(DateTime),
                typeof(DateTime?),
                typeof(DateTimeOffset),
                typeof(DateTimeOffset?),
                typeof(String),
                typeof(Uri)
            };

        /// <summary>
        /// The whole exception with its inner ones, as ToStringWithAllInfo gives it.
        /// </summary>
        public static string Walk(this Exception ex) => ex.ToStringWithAllInfo();

        public static string WalkEx(this Exception ex) => Util.WalkEx(ex);

        public static string WalkWithType(this Exception ex) => Util.WalkExWithType(ex);

        /// <summary>
        /// Type and message of the exception and of each inner one, without stack traces.
        /// </summary>
        public static string WalkWithTypeAndMessageOnly(this Exception ex) => ex.GetType().FullName + ": " + ex.Message + (ex.InnerException == null ? string.Empty : "; " + ex.InnerException.WalkWithTypeAndMessageOnly());

        public static string FormatExceptionData(this Exception ex) => Util.FormatExceptionData(ex);

        /// <summary>
        /// Attaches Relevant(Contextually) information.
        /// </summary>
        /// <returns>The same exception to support chaining</returns>
        /// <param name="exception">Exception.</param>
        public static Exception AttachRelevantInfo(this Exception exception)
            => exception.AttachInfo(Relevant.Info());

        /// <summary>
        /// Attaches additional information to the exception Data dictionary.
        /// </summary>
        /// <returns>The same exception to support chaining</returns>
        /// <param name="exception">The exception to attach information to.</param>
        /// <param name="info">The additional information.</param>
        public static Exception AttachInfo(this Exception exception, NameValueCollection info)
        {
            try
            {
                if (info != null)
                {
                    foreach (var key in info)
                    {
                        // Keys from a NameValueCollection are strings. A key with several values
                        // is stored as one comma-joined string, and an existing Data entry with
                        // the same key is overwritten.
                        exception.Data[key] = info[key as string];
                    }
                }
            }
            catch
            {
                // Don't want an error attaching information to fail the entire 
                // logging pipeline.
            }

            return exception;
        }

        /// <summary>
        /// Returns a string of an exception with inner exceptions and some extra information
        /// </summary>
        /// <param name="ex">The exception to get the information from</param> 
        /// <param name="dataToExclude">Used to prevent duplication of data when the Exception.Data dictionary
        /// already contains the data in the NameValueCollection.</param> 
        /// <returns>The string containing the value of the exception</returns>
        public static string ToStringWithAllInfo(this Exception ex, NameValueCollection dataToExclude = null)
        {
            StringBuilder info = new StringBuilder();
            // Depth starts at 1, which numbers the first inner exception heading.
            Print(ex, info, dataToExclude, 1);
            return info.ToString();
        }

        private static void Print(Exception ex, StringBuilder info, NameValueCollection dataToExclude, int depth)
        {
            info.Append("Type").Append(": ").AppendLine(ex.GetType().FullName);
            PrintExceptionProperties(ex, info);
            PrintDataDictionary(ex.Data, info, dataToExclude);

            var aggregateException = ex as AggregateException;

            // For an AggregateException, InnerException is not followed as well, because it is the
            // first of InnerExceptions and would be printed twice.
            if (aggregateException != null)
            {
                var inner = 1;

                foreach (var innerException in aggregateException.InnerExceptions)
                {
                    info.AppendLine();
                    // Aggregate children are numbered depth-index, so the children of a top-level
                    // AggregateException get "#1-1", "#1-2" and so on.
                    info.Append("---- Inner Exception #").Append(depth).Append('-').Append(inner).AppendLine(" ----");
                    info.AppendLine();
                    Print(innerException, info, dataToExclude, depth + 1);
                    inner++;
                }
            }
            else if (ex.InnerException != null)
            {
                info.AppendLine();
                // A plain chain is numbered by depth alone. The outer exception's inner gets "#1",
                // and that one's inner gets "#2".
                info.Append("---- Inner Exception #").Append(depth).AppendLine(" ----");
                info.AppendLine();
                Print(ex.InnerException, info, dataToExclude, depth + 1);
            }
        }

        private static void PrintExceptionProperties(Exception ex, StringBuilder info)
        {
            var exceptionType = ex.GetType();
            // This includes inherited public properties such as Message, StackTrace and HResult.
            PropertyInfo[] infos = exceptionType.GetProperties();

            foreach (var property in infos)
            {
                if (!SupportedPropertyTypesToPrint.Contains(property.PropertyType))
                {
                    continue;
                }

                string val;

                try
                {
                    // A getter that throws skips only that property.
                    val = property.GetValue(ex)?.ToString();
                }
                catch
                {
                    // Don't want the tracing framework to crash if getting error information fails.
                    continue;
                }

                // Null or empty values are left out.
                if (!String.IsNullOrEmpty(val))
                {
                    info.Append(property.Name).Append(": ").AppendLine(val);
                }
            }
        }

        private static void PrintDataDictionary(IDictionary data, StringBuilder info, NameValueCollection dataToExclude)
        {
            if (data == null)
            {
                return;
            }

            foreach (var key in data.Keys)
            {
                // Key and value must both be printable types. Any other entry is skipped silently.
                if (key == null || !SupportedPropertyTypesToPrint.Contains(key.GetType()))
                {
                    continue;
                }

                var value = data[key];

                if (value == null || !SupportedPropertyTypesToPrint.Contains(value.GetType()))
                {
                    continue;
                }

                string val = value.ToString();

                if (string.IsNullOrEmpty(val))
                {
                    continue;
                }

                // Skips an entry whose text equals the context value for the same key. For
                // example, Data["user"]="42" with context user=42 is skipped, so information
                // attached from the current context is not shown twice. A multi-valued context key
                // compares as its comma-joined text.
                if ((dataToExclude != null) && (dataToExclude[key.ToString()] == val))
                {
                    continue;
                }

                info.Append(key.ToString()).Append(": ").AppendLine(val);
            }
        }
    }
}
