// STAND-IN: the maker's licence library (Talvivio) can't be had here. This file holds only the members
// FoxCli's SealCheck calls, and Validate refuses every licence and every seal: it makes no key, and
// nothing passes it, so FoxCli always runs as an evaluation copy.
using System;

namespace Talvivio
{
	/// <summary>Why a licence or seal was refused.</summary>
	public enum LicenseFailure
	{
		ContentDamaged,
		SignatureInvalid,
		ProductMismatch,
		MaintenanceExpired,
		CorruptedJson,
		MissingField,
		DateOutOfRange,
		MachineMismatch
	}

	/// <summary>A licence or seal that did not validate, with the reason.</summary>
	public class LicenseException : Exception
	{
		public LicenseFailure Reason { get; private set; }

		public LicenseException(LicenseFailure eReason, string cMessage) : base(cMessage)
		{
			Reason = eReason;
		}
	}

	/// <summary>What a valid licence says. The stand-in never makes one.</summary>
	public class LicenseInfo
	{
		public string Holder { get; private set; }
		public DateTimeOffset MaintenanceExpiry { get; private set; }
		public bool IsMachineBound { get; private set; }
		public string Machine { get; private set; }
		public string LicenseId { get; private set; }
		public int Seats { get; private set; }
	}

	public static class LicenseValidator
	{
		/// <summary>Refuses every text: the stand-in cannot check the maker's signature.</summary>
		public static LicenseInfo Validate(string cText, string cProduct)
		{
			throw new LicenseException(LicenseFailure.SignatureInvalid,
				"licence stand-in: the signature of '" + cProduct + "' cannot be checked");
		}
	}
}
