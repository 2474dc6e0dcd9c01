/*
 * Holds the limits and timeouts for attachment transfers, and IsValid checks them together. The
 * temporary directory defaults to an AttachmentTransfers folder under the local app data path. The
 * defaults are 128 MiB per msg, 512 MiB per eml, 1 GiB per transfer and 4 GiB of temporary space.
 * They also allow four active transfers, 1000 attachments and a file name length of 1024.
 * Preparation and idle time are five minutes each, and the total lifetime is thirty minutes.
 */
using System;
using System.IO;

namespace ixvoTra.Sync.Application.Attachments;

public class AttachmentTransferOptions
{
    public string TemporaryDirectory
    {
        get;
        set;
    } = Path.Combine(
        ApplicationConstants.LocalAppDataDirectoryPath,
        "AttachmentTransfers");

    public long MaximumMsgBytes
    {
        get;
        set;
    } = 128 * 1024 * 1024;

    public long MaximumEmlBytes
    {
        get;
        set;
    } = 512L * 1024 * 1024;

    public long MaximumTransferBytes
    {
        get;
        set;
    } = 1024L * 1024 * 1024;

    public long MaximumTemporaryBytes
    {
        get;
        set;
    } = 4096L * 1024 * 1024;

    public int MaximumActiveTransfers
    {
        get;
        set;
    } = 4;

    public int MaximumAttachments
    {
        get;
        set;
    } = 1000;

    public int MaximumFileNameLength
    {
        get;
        set;
    } = 1024;

    public TimeSpan PreparationTimeout
    {
        get;
        set;
    } = TimeSpan.FromMinutes(5);

    public TimeSpan IdleTimeout
    {
        get;
        set;
    } = TimeSpan.FromMinutes(5);

    public TimeSpan MaximumLifetime
    {
        get;
        set;
    } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// True only when the directory is not blank, every limit is positive, and temporary space can
    /// hold at least one full transfer. The lifetime must also be no shorter than the idle timeout.
    /// </summary>
    public bool IsValid()
    {
        return
            !string.IsNullOrWhiteSpace(TemporaryDirectory)
            && MaximumMsgBytes > 0
            && MaximumEmlBytes > 0
            && MaximumTransferBytes > 0
            && MaximumTemporaryBytes >= MaximumTransferBytes
            && MaximumActiveTransfers > 0
            && MaximumAttachments > 0
            && MaximumFileNameLength > 0
            && PreparationTimeout > TimeSpan.Zero
            && IdleTimeout > TimeSpan.Zero
            && MaximumLifetime >= IdleTimeout;
    }
}
