namespace ALDEFEN.MinID.Core {
	/// <summary>
	/// The true flag makes any use a compile error, pointing callers to security levels 3 and 4.
	/// </summary>
	[System.Obsolete("Use securitylevels (3,4) instead", true)]
	public enum LoginMethod {
		UsernamePassword,
		SmartcardPki
	}
}
