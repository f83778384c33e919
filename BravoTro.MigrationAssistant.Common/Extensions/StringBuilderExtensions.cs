using System;
using System.Linq;
using System.Text;

namespace BravoTro.MigrationAssistant.Common.Extensions
{
    public static class StringBuilderExtensions
    {
        public static void AppendLineAfterNewLine(this StringBuilder builder, string lineToAppend)
        {
            // Prefixing Environment.NewLine yields an empty line before the text, so "x" becomes a
            // blank line followed by "x". A null builder is ignored instead of throwing.
            builder?.AppendLine(Environment.NewLine + lineToAppend);
        }

        /// <summary>
        /// Appends each entry on its own line, in order. A null builder or null array does nothing,
        /// and a null entry adds just a line break.
        /// </summary>
        public static void AppendLines(this StringBuilder builder, params string[] lines)
        {
            if (builder != null && lines != null)
            {
                lines.ToList().ForEach(ln => builder.AppendLine(ln));
            }
        }

        /// <summary>
        /// Whitespace-only text is skipped as well as null and empty, so no blank lines come from
        /// missing values. A null builder is ignored.
        /// </summary>
        public static void AppendLineIfNotEmtpy(this StringBuilder builder, string lineToAppend)
        {
            if (builder != null && !String.IsNullOrWhiteSpace(lineToAppend))
            {
                builder.AppendLine(lineToAppend);
            }
        }
    }
}
