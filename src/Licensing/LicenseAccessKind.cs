/*
 * Lists the outcomes a license access check can report.
 */
namespace Plant3DOpenEndMarker.Licensing;

internal enum LicenseAccessKind
{
    Licensed,
    Trial,
    TrialExpired,
    VerificationRequired
}
