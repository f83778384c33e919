namespace GALLANIX.Common.Types.Autodiscover
{
	public enum AutodiscoverResult
	{
		/// <summary>
		/// MissingServer and MissingInformation share 12, so converting 12 to text may give either
		/// name.
		/// </summary>
		NoMatch = 0,
		Match = 1,
		FailureOther = 2,
		OnMicrosoftDetected = 3,
		DomainChanged = 4,
		GuidChanged = 5,
		NetworkIssue = 6,
		Unauthorized401 = 7,
		PasswordResetRequired = 8,
		BadResponse409 = 9,
		NotAttempted = 10,
		NonXMLResponse = 11,
		MissingServer = 12,
		// The typo MissingServer should be "MissingInformation".  We renamed
		// the new enum piece to keep it consistent with other usages.
		MissingInformation = 12,
		UnacceptableXML = 13,
		AuthorizationServerUnavailable = 14,
		Forbidden = 15
	}
}
