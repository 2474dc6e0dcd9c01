/*
 * Switches for the optional blocks BuildSignature places above the header lines.
 */
namespace ixvoTra.Sync.Application.Signatures;

public class SignatureBuilderOptions
{
    public bool InsertSubjectTitle { get; set; } = false;
    public bool InsertLogo { get; set; } = false;
    public bool InsertInput { get; set; } = false;
    public bool InsertDividingLine { get; set; } = false;
}
