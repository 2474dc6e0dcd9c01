/*
 * Converts between Windows account names and SID strings with NTAccount and
 * SecurityIdentifier.Translate. The two Try methods turn IdentityNotMappedException into a false
 * result with a null out value, and any other exception from Translate still propagates.
 */
using System.Security.Principal;

namespace ixvoTra.Sync.Application.Resolvers;

public static class SidResolver
{
	public static bool TryResolveSidFromAccountName(string accountName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? sid)
	{
		sid = null;

		// Blank names fail here, before ResolveSidFromAccountName, whose argument check would
		// throw an ArgumentException that is not caught.
		if (string.IsNullOrWhiteSpace(accountName)) return false;

		try
		{
			sid = ResolveSidFromAccountName(accountName);
			return true;
		}
		catch (IdentityNotMappedException)
		{
			return false;
		}
	}

	public static bool TryResolveAccountNameFromSid(SecurityIdentifier sid, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? accountName)
	{
		accountName = null;

		try
		{
			accountName = ResolveAccountNameFromSid(sid);
			// A lookup that returns a null or blank name also counts as a failure.
			return !string.IsNullOrWhiteSpace(accountName);
		}
		catch (IdentityNotMappedException)
		{
			return false;
		}
	}

	/// <summary>
	/// https://learn.microsoft.com/en-us/dotnet/standard/security/authorizing-data-access-by-using-identity-and-principal-objects#identifying-users-and-groups-by-using-security-identifiers
	/// </summary>
	private static string ResolveSidFromAccountName(string accountName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(accountName);

		var account = new NTAccount(accountName);
		var securityIdentifier = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

		return securityIdentifier.Value;
	}

	private static string? ResolveAccountNameFromSid(SecurityIdentifier sid)
	{
		return sid.Translate(typeof(NTAccount)) is NTAccount account ? account.Value : null;
	}
}
