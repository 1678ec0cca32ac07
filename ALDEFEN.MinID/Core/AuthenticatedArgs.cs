/*
 * Carries the outcome of a SAML login to its consumer: a Success flag, the user's identity and
 * contact details, security level, session index and where to send the browser next.
 */
using System;

namespace ALDEFEN.MinID.Core {
	[Serializable]
	public class AuthenticatedArgs : EventArgs {
		public bool Success { get; set; }
		public string uid { get; set; }
		public string culture { get; set; }
		public int securitylevel { get; set; }
		public string returnUrl { get; set; }
		public string onBehalfOf { get; set; }
		public string authMethod { get; set; }
		public string email { get; set; }
		public string mobilePhone { get; set; }
		public string digitalContactInfoStatus { get; set; }
		/// <summary>
		/// Raw response XML; the AssertionConsumer handler puts it in the exception message when
		/// Success is false.
		/// </summary>
		public string Xml { get; set; }
		public string sessionIndex { get; set; }
		public string RelayState { get; set; }
	}
}
