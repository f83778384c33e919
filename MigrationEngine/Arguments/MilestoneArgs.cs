/*
 * Carries a milestone's message and optional flags as event data, and turns the pass/fail state
 * into the path of an image resource.
 */
using System;
using MigrationEngine.Properties;

namespace MigrationEngine.Arguments
{
	/// <summary>
	/// Milestone Arguments
	/// </summary>
	[Serializable]
	public class MilestoneArgs : EventArgs
	{
		public string Message { get; set; }
		public bool? Passed { get; set; }
		public bool? ValidatedPassword { get; set; }
		public bool? BringToFront { get; set; }

		public string PictureSrc
		{
			get
			{
				// An unset Passed means the step is still running, so the loader animation is
				// shown; true gives the check image and false the cross.
				if (this.Passed.HasValue)
				{
					if (this.Passed.Value)
						return @"/MigrationUtility;component/Resources/check.png";
					else
						return @"/MigrationUtility;component/Resources/cross.png";
				}

				return @"/MigrationUtility;component/Resources/loader.gif";
			}
		}
	}
}
