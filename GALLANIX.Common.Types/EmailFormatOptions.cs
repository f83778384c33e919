/*
 * Address-naming patterns, each tagged with a Description string like "f.last". Only Keep_Source
 * is numbered (0); the rest count up by one, so reordering them renumbers them.
 */
using System.ComponentModel;

namespace GALLANIX.Common.Types {
	public enum EmailFormatOptions {
        [Description("source")]
        Keep_Source = 0,
        [Description("first.last")]
        FirstName_dot_LastName,
        [Description("f.last")]
        FirstInitial_dot_LastName,
        [Description("first.l")]
        FirstName_dot_LastInitial,
        [Description("last.first")]
        LastName_dot_FirstName,
        [Description("firstlast")]
        FirstNameLastName,
        [Description("flast")]
        FirstInitialLastName,
        [Description("firstl")]
        FirstNameLastInitial
	}
}
