/*
 * Sets up the shared Security object and its data-store access: the constructor opens the Android
 * key store before any other member can run, callers share one lazily built instance, and
 * certificate and key lookups go through the repository's security DAO, where each save adds the
 * entry and then calls Save.
 */
using System;
using System.Security.Cryptography;
using Cytebex.Services.Platform.Data;
using KeyStore = Java.Security.KeyStore;

namespace Cytebex.Services.Platform.Security
{
	public partial class Security : ISecurity
	{
		private const string AndroidKeyStore = "AndroidKeyStore";
		/// <summary>
		/// Opened by PlatformInit in the constructor and used by the key store helpers whenever
		/// platform-stored AES keys are fetched or stored.
		/// </summary>
		private KeyStore androidKeyStore;
		public Security()
		{
			PlatformInit();
		}

		/// <summary>
		/// With PublicationOnly, racing threads may each construct a Security and open the key
		/// store, but only one result is kept and returned from then on.
		/// </summary>
		private static Lazy<ISecurity> instance = new Lazy<ISecurity>(() => new Security(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
		public static ISecurity SharedInstance => instance.Value;

		public string RetrieveCertificate(string alias)
		{
			return RetrieveCertificateFromDAO(alias);
		}

		public void SaveCertificate(string alias, string certificate)
		{
			SaveCertificateInDAO(alias, certificate);
		}

		public string RetrieveKey(string alias)
		{
			return RetrieveKeyFromDAO(alias);
		}

		public byte[] ComputeSHA256Hash(byte[] bytes)
		{
			var sha256Managed = new SHA256Managed();
			return sha256Managed.ComputeHash(bytes);
		}
		private string RetrieveKeyFromDAO(string alias)
		{
			return Repository.Get<Data.ISecurityDAO>().SecurityData.GetKey(alias);
		}

		private void SaveKeyInDAO(string alias, string key)
		{
			var securityDAO = Repository.Get<Data.ISecurityDAO>();
			securityDAO.SecurityData.AddKey(alias, key);
			securityDAO.Save();
		}

		private string RetrieveCertificateFromDAO(string alias)
		{
			return Repository.Get<Data.ISecurityDAO>().SecurityData.GetCertificate(alias);
		}

		private void SaveCertificateInDAO(string alias, string certificate)
		{
			var securityDAO = Repository.Get<Data.ISecurityDAO>();
			securityDAO.SecurityData.AddCertificate(alias, certificate);
			securityDAO.Save();
		}
	}
}
