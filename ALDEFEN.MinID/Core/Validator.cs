/*
 * Runs one-time startup checks: it initialises Config if needed, rejects missing required settings
 * with ConfigurationErrorsException, then sets up log4net and writes a startup banner. IsValidated
 * becomes true only after all of this succeeds, so a failed check is tried again on the next call.
 */
using System.Configuration;
using System.Web;
using Common.Logging;

namespace ALDEFEN.MinID.Core {
	public static class Validator {
		private static readonly ILog log = LogManager.GetCurrentClassLogger();

		public static bool IsValidated { get; set; }

		public static void SetupAndValidate() {
			if (IsValidated) return;

			if (!Config.IsInited()) {
				Config.Init(null, "fallback");
			}

			// Settings are checked before logging is set up because SetupLog4Net opens the file
			// named by EventLogFileName.
			ValidateSettings();
			SetupLogging();

			IsValidated = true;
			log.Info("Startup validation OK");
		}

		private static void ValidateSettings() {
			if (string.IsNullOrEmpty(Config.Instance.EventLogFileName)) {
				throw new ConfigurationErrorsException("'EventLogFileName' is not set in web.config.");
			}

			if (string.IsNullOrEmpty(Config.Instance.EntityID)) {
				throw new ConfigurationErrorsException("'NameId' is not set in aldefen.minid.spmeta.config");
			}

			if (string.IsNullOrEmpty(Config.Instance.AssertionConsumerService)) {
				throw new ConfigurationErrorsException("'AssertionConsumerUrl' is not set in aldefen.minid.spmeta.config");
			}

			// A thumbprint makes the file name and password optional; without one, both must be
			// set.
			if (string.IsNullOrEmpty(Config.Instance.CertificateThumbprint) && string.IsNullOrEmpty(Config.Instance.CertificateFileName)) {
				throw new ConfigurationErrorsException("'CertificateFileName' is not set in web.config");
			}

			if (string.IsNullOrEmpty(Config.Instance.CertificateThumbprint) && string.IsNullOrEmpty(Config.Instance.CertificatePassword)) {
				throw new ConfigurationErrorsException("'CertificatePassword' is not set in web.config");
			}
		}

		private static void SetupLogging() {
			EventLogger.SetupLog4Net();
			EventLogger.Log("********** APPLICATION STARTUP **********");
		}
	}
}
