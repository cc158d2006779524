using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// Tries a search as the environment is authenticated first. When that is rejected and a
	/// registered credential is in use, tries as that credential. A path for which the
	/// environment is rejected once is not tried first again until what was recorded is cleared.
	/// </summary>
	internal sealed class LdapAuthOrder
	{
		/// <summary>
		/// A failure counts as a credential error only when it is a COMException whose ErrorCode is
		/// in this list; any other failure leaves the domain unmarked.
		/// </summary>
		private static readonly int[] s_credentialErrors = new int[] {
			unchecked((int)0x8007052E), // Logon failure: unknown user name or bad password
			unchecked((int)0x80070532), // The password has expired
			unchecked((int)0x80070533), // The account is disabled
			unchecked((int)0x80070775), // The account is locked out
			unchecked((int)0x80070773), // The password must be changed
		};

		private readonly object m_lock = new object();
		/// <summary>
		/// Keyed by LDAP path, ignoring case. An entry makes Run skip the integrated attempt for
		/// that path until ClearIntegratedFailed or Clear runs.
		/// </summary>
		private readonly HashSet<string> m_integratedFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keyed by DNS domain name, with null stored as "", so null and empty share one entry.
		/// </summary>
		private readonly HashSet<string> m_staleDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Clear leaves this set alone, so each domain gets at most one first-use line per
		/// instance.
		/// </summary>
		private readonly HashSet<string> m_loggedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Produces the one line written the first time the search used for a domain is
		/// known, so an incident can be read from the log of the day it occurred.
		/// </summary>
		public string FirstUseLogLine(string dnsDomainName, LdapAuth used)
		{
			// Null and empty domain names both become "(default)" and share one log entry.
			string domain = string.IsNullOrEmpty(dnsDomainName) ? "(default)" : dnsDomainName;
			lock (m_lock) {
				// Add under the lock returns false for a domain already logged, so concurrent
				// callers get at most one non-null line.
				if (!m_loggedDomains.Add(domain))
					return null;
			}
			return "LDAP auth: " + domain + " = " + (used == LdapAuth.Registered ? "registered account" : "integrated");
		}

		/// <summary>Whether the failure shows that the account could not be used.</summary>
		public static bool IsCredentialError(Exception ex)
		{
			COMException com = ex as COMException;
			if (com == null)
				return false;
			return Array.IndexOf(s_credentialErrors, com.ErrorCode) >= 0;
		}

		/// <summary>
		/// Runs the search and reports which method produced the result.
		/// When no registered account is in use, the search is run as the integrated method
		/// and its failure is returned as it is. The registered account is tried only when the
		/// integrated search failed; a failure of the registered account is returned as well.
		/// </summary>
		public T Run<T>(string ldapPath, string dnsDomainName, bool hasCredential, Func<LdapAuth, T> search, out LdapAuth used)
		{
			// With no credential there is no fallback: any exception propagates and nothing is
			// recorded.
			if (!hasCredential) {
				used = LdapAuth.Integrated;
				return search(LdapAuth.Integrated);
			}

			if (!IsIntegratedFailed(ldapPath)) {
				try {
					T result = search(LdapAuth.Integrated);
					used = LdapAuth.Integrated;
					return result;
				} catch (COMException) {
					lock (m_lock) {
						m_integratedFailed.Add(ldapPath);
					}
				}
			}

			try {
				T result = search(LdapAuth.Registered);
				lock (m_lock) {
					// A success as the registered account removes the domain's stale mark.
					m_staleDomains.Remove(dnsDomainName ?? "");
				}
				used = LdapAuth.Registered;
				return result;
			} catch (Exception ex) {
				if (IsCredentialError(ex)) {
					lock (m_lock) {
						m_staleDomains.Add(dnsDomainName ?? "");
					}
				}
				// The exception is rethrown whether or not the domain was marked stale.
				throw;
			}
		}

		public bool IsIntegratedFailed(string ldapPath)
		{
			lock (m_lock) {
				return m_integratedFailed.Contains(ldapPath ?? "");
			}
		}

		public bool IsStale(string dnsDomainName)
		{
			lock (m_lock) {
				return m_staleDomains.Contains(dnsDomainName ?? "");
			}
		}

		/// <summary>Registration changed: try the environment again.</summary>
		public void ClearIntegratedFailed()
		{
			lock (m_lock) {
				m_integratedFailed.Clear();
			}
		}

		/// <summary>Used when all directory state is discarded.</summary>
		public void Clear()
		{
			lock (m_lock) {
				// The logged domains are kept, so first-use lines are not written again after
				// Clear.
				m_integratedFailed.Clear();
				m_staleDomains.Clear();
			}
		}
	}
}
