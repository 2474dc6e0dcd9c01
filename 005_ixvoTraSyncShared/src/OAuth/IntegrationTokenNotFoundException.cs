/*
 * Exception carrying an integration type in its message. Find walks the InnerException chain from
 * the given exception and returns the first instance it meets, or null, so wrapped occurrences are
 * still recognised.
 */
using System;
using ixvoTra.Sync.Shared.AccountIntegrations;

namespace ixvoTra.Sync.Shared.OAuth;

/// <summary>Failed to get <see cref="ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationToken" />.</summary>
/// <param name="integrationType">Account integration type.</param>
public sealed class IntegrationTokenNotFoundException(AccountIntegrationType integrationType)
    : Exception($"Integration token not found for {integrationType}.")
{
    public static IntegrationTokenNotFoundException Find(Exception exception)
    {
        var e = exception;

        while (e != null)
        {
            if (e is IntegrationTokenNotFoundException targetException)
            {
                return targetException;
            }

            e = e.InnerException;
        }

        return null;
    }
}
