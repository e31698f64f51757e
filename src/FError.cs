/*
 * Carries an error as a domain string, an integer code, a description and a UserInfo map, with the
 * constants below as the code values used across the program. Both public constructors store the
 * description in the field and also in UserInfo under NSLocalizedDescription. Callers test errors
 * with IsErrorWithDomainAndCode or IsTransientError, and ToString prints the fields followed by
 * every UserInfo entry.
 */
using System;
using System.Text;

namespace Selrinor
{
	public class FError
	{
		/// <summary>
		/// This program's own failure codes are negative; the S3 service group sits near -51000 and
		/// a further group in the -130s.
		/// </summary>
		public const int ERROR_NOT_FOUND = -2;
		public const int ERROR_INVALID_OBJECT_VERSION = -3;
		public const int ERROR_EOF = -4;
		public const int ERROR_NOT_LICENSED = -5;
		public const int ERROR_BUCKET_CONFIGURATION_CHANGED = -6;
		public const int ERROR_ABORT_REQUESTED = -7;
		public const int ERROR_COULD_NOT_CONNECT_TO_AGENT = -9;
		public const int ERROR_AGENT_COMMUNICATION = -10;
		public const int ERROR_TIMEOUT = -11;
		public const int ERROR_ACCESS_DENIED = -12;
		public const int ERROR_MISSING_REQUIRED_OBJECT = -13;
		public const int ERROR_PAUSE_REQUESTED = -14;
		public const int ERROR_HELPER_CRASHED = -15;
		public const int ERROR_TEMPORARY_REDIRECT = -16;
		public const int ERROR_RRS_NOT_FOUND = -17;
		public const int ERROR_INVALID_FILE = -18;
		public const int ERROR_DELAYS_IN_S3_EVENTUAL_CONSISTENCY = -19;
		public const int ERROR_INVALID_COMMIT_HEADER = -20;
		public const int ERROR_GLACIER_VAULT_INVENTORY_NOT_UP_TO_DATE = -21;
		public const int ERROR_INVALID_PLIST_XML = -23;
		public const int ERROR_NOT_DOWNLOADABLE = -24;
		public const int ERROR_MISSING_SECRET = -25;
		public const int ERROR_ACCESS_REVOKED = -26;
		public const int ERROR_MULTIPLE_ERRORS = -27;
		public const int ERROR_ABSURD_STRING_LENGTH = -28;
		public const int ERROR_INVALID_PACK_INDEX_ENTRY = -29;
		public const int ERROR_WRONG_HOST_FINGERPRINT = -30;
		public const int ERROR_CACHE_NOT_LOADED = -31;
		public const int ERROR_ITEM_EXISTS = -32;
		public const int ERROR_MISSING_PACK_INDEX = -33;
		public const int ERROR_FILE_IS_DIRECTORY = -34;
		public const int ERROR_VOLUME_NOT_MOUNTED = -35;
		public const int ERROR_UNEXPECTED_CHUNK_BLOB_KEY = -36;
		public const int ERROR_SFTP_SERVER_UNAVAILABLE = -37;
		public const int ERROR_NEXT_TOKEN_IS_EXPIRED = -38;
		public const int ERROR_B2_STORAGE_CAP_EXCEEDED = -39;
		public const int ERROR_KEYSET_DECRYPT_FAILED = -40;
		public const int ERROR_EMAIL_VERIFICATION_REQUIRED = -41;
		public const int ERROR_KEYSET_NOT_FOUND = -42;
		public const int ERROR_MS_GRAPH_STORAGE_CAP_EXCEEDED = -43;
		public const int ERROR_TRIAL_EXPIRED = -44;
		public const int ERROR_ONGOING_GLACIER_RESTORE = -45;
		public const int ERROR_INVALID_PASSWORD = -46;
		public const int ERROR_CORRUPT_BLOB = -47;
		public const int ERROR_NOT_SUPPORTED = -48;
		public const int ERROR_VSS_SNAPSHOT_IN_PROGRESS = -49;

		/// <summary>
		/// S3ErrorResult builds its errors with S3SERVICE_AMAZON_ERROR, which IsTransientError
		/// treats as transient when the domain is S3ServiceConstants.ErrorDomain.
		/// </summary>
		public const int S3SERVICE_ERROR_UNEXPECTED_RESPONSE = -51001;
		public const int S3SERVICE_AMAZON_ERROR = -51002;
		public const int S3SERVICE_INVALID_PARAMETERS = -51003;

		public const int ERROR_WINDOWS_FILE_IN_USE = -130;
		public const int ERROR_WINDOWS_FILE_NEWER_THAN_VSS_SNAPSHOT = -131;
		public const int ERROR_INCOMPLETE_HTTP_RESPONSE = -135;
		public const int ERROR_CONNECTION = -138;

		private string _domain;
		private int _code;
		private string _description;
		private UserInfo _userInfo;

		private FError() {
		}
		public FError(string theDomain, int theCode, string theDescription) {
			this._domain = theDomain;
			this._code = theCode;
			this._description = theDescription;
			this._userInfo = new UserInfo();
			_userInfo.Put("NSLocalizedDescription", theDescription);
		}
		/// <summary>
		/// The passed UserInfo is kept by reference, and its NSLocalizedDescription entry is added
		/// or overwritten.
		/// </summary>
		public FError(string theDomain, int theCode, string theDescription, UserInfo theUserInfo) {
			this._domain = theDomain;
			this._code = theCode;
			this._description = theDescription;
			this._userInfo = theUserInfo;
			_userInfo.Put("NSLocalizedDescription", theDescription);
		}

		/// <summary>
		/// The new error shares this error's UserInfo object, so the constructor's Put also changes
		/// the NSLocalizedDescription seen through this instance.
		/// </summary>
		public FError ErrorWithModifiedDescription(string theDescription) {
			return new FError(this._domain, this._code, theDescription, this._userInfo);
		}

		/// <summary>
		/// Empties the UserInfo in place, which also empties it for any error made from this one by
		/// ErrorWithModifiedDescription.
		/// </summary>
		public void Clear() {
			_domain = null;
			_code = 0;
			_description = null;
			_userInfo.Clear();
		}

		/// <summary>
		/// Only the three fields change; UserInfo keeps its earlier NSLocalizedDescription.
		/// </summary>
		public void SetError(string theDomain, int theCode, string theDescription) {
			this._domain = theDomain;
			this._code = theCode;
			this._description = theDescription;
		}

		public string Domain {
			get { return _domain; }
		}
		public int Code {
			get { return _code; }
		}
		public string Description {
			get { return _description; }
			set { _description = value; }
		}
		public UserInfo UserInfo {
			get { return _userInfo; }
		}

		/// <summary>
		/// Transient covers any error in the HTTP connection domain or StreamsErrorDomain, an S3
		/// error with code S3SERVICE_AMAZON_ERROR, and ERROR_TIMEOUT in any domain.
		/// </summary>
		public bool IsTransientError() {
			if (Domain.Equals(HTTPConnection.GetErrorDomain())) {
				return true;
			}
			if (Domain.Equals("StreamsErrorDomain")) {
				return true;
			}
			if (Domain.Equals(S3ServiceConstants.ErrorDomain) && Code == S3SERVICE_AMAZON_ERROR) {
				return true;
			}
			if (Code == ERROR_TIMEOUT) {
				return true;
			}
			return false;
		}

		public bool IsConnectionResetError() {
			return false;
		}

		/// <summary>
		/// Two null domains count as equal, while a null on one side only fails; an error with
		/// domain X and code -2 matches (X, -2) but not (X, -3) or (null, -2).
		/// </summary>
		public bool IsErrorWithDomainAndCode(string theDomain, int theCode) {
			if (_domain == null) {
				if (theDomain != null) {
					return false;
				}
			} else if (theDomain == null || !_domain.Equals(theDomain)) {
				return false;
			}
			if (_code != theCode) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Output looks like &lt;FError: domain=D; code=-2; description=Text,
		/// NSLocalizedDescription=Text&gt;, with one key=value pair per UserInfo entry in the
		/// dictionary's enumeration order.
		/// </summary>
		public override string ToString() {
			StringBuilder b = new StringBuilder();
			b.Append("<FError: domain=" + this._domain + "; code=" + this._code + "; description=" + this._description);
			foreach (string key in _userInfo.Values.Keys) {
				b.Append(", " + key + "=");
				b.Append(_userInfo.Values[key]);
			}
			b.Append(">");
			return b.ToString();
		}
	}
}
